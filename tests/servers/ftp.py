"""Serveur FTP (ou FTPS explicite) de test : ftp.py PORT DOSSIER UTILISATEUR MOT_DE_PASSE [CERTIFICAT CLE]."""
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
if len(sys.argv) > 5:
    handler = TLS_FTPHandler
    handler.certfile, handler.keyfile = sys.argv[5], sys.argv[6]
    handler.tls_control_required = handler.tls_data_required = True
else:
    handler = FTPHandler
handler.authorizer = authorizer
FTPServer(("127.0.0.1", port), handler).serve_forever()

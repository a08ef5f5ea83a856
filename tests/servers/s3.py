"""Serveur S3 de test (moto) en HTTPS, qui vérifie les clés : s3.py PORT CLE SECRET CERTIFICAT CLE_PRIVEE."""
import os
import sys
import types
from urllib.parse import parse_qsl, unquote, urlencode, quote

# flask_cors (extra moto[server]) manque sur la machine ; CORS ne sert pas ici.
os.environ["MOTO_DISABLE_GLOBAL_CORS"] = "1"
sys.modules.setdefault("flask_cors", types.ModuleType("flask_cors")).CORS = None
from botocore.auth import S3SigV4Auth
from botocore.awsrequest import AWSRequest
from botocore.credentials import Credentials
from moto.core import DEFAULT_ACCOUNT_ID
from moto.moto_server.werkzeug_app import DomainDispatcherApplication, create_backend_app
from moto.s3.models import s3_backends
from werkzeug.serving import run_simple

port, key, secret, cert, private_key = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4], sys.argv[5]
moto = DomainDispatcherApplication(create_backend_app)
s3_backends[DEFAULT_ACCOUNT_ID]["aws"].create_bucket("calrezo", "us-east-1")


def refuse(start_response, code):
    start_response("403 Forbidden", [("Content-Type", "application/xml")])
    return [f"<Error><Code>{code}</Code><Message>{code}</Message></Error>".encode()]


def app(environ, start_response):
    """Signature SigV4 recalculée sur l'adresse brute (la vérification de moto échoue sur '/' ou les accents)."""
    authorization = environ.get("HTTP_AUTHORIZATION", "")
    if f"Credential={key}/" not in authorization:
        return refuse(start_response, "InvalidAccessKeyId")
    path, _, query = environ.get("RAW_URI", environ.get("REQUEST_URI", "")).partition("?")
    signed = authorization.split("SignedHeaders=")[1].split(",")[0].split(";")
    headers = {h: environ.get("HTTP_" + h.upper().replace("-", "_"), environ.get(h.upper().replace("-", "_"), "")) for h in signed}
    url = f"https://{environ['HTTP_HOST']}{quote(unquote(path), safe='/~')}"
    if query:
        url += "?" + urlencode(sorted(parse_qsl(query, keep_blank_values=True)), quote_via=quote, safe="-_.~")
    request = AWSRequest(method=environ["REQUEST_METHOD"], url=url, headers=headers)
    request.context["timestamp"] = headers.get("x-amz-date", "")
    region = authorization.split("Credential=")[1].split("/")[2]
    auth = S3SigV4Auth(Credentials(key, secret), "s3", region)
    auth._canonical_query_string_url = lambda parts: parts.query  # déjà encodée ci-dessus
    expected = auth.signature(auth.string_to_sign(request, auth.canonical_request(request)), request)
    if authorization.split("Signature=")[1] != expected:
        return refuse(start_response, "SignatureDoesNotMatch")
    return moto(environ, start_response)


run_simple("127.0.0.1", port, app, threaded=True, ssl_context=(cert, private_key))

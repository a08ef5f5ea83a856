using System.Security.Cryptography;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class GuardTests
{
    [Fact]
    public void CheckHeader_EnteteQuiNeCorrespondPlusAuType()
    {
        var dir = TestEnvironment.NewFolder("entetes");
        string F(string name, byte[] bytes) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, bytes); return p; }

        Assert.True(RansomwareGuard.CheckHeader(F("doc.pdf", "%PDF-1.7\n..."u8.ToArray())));
        Assert.True(RansomwareGuard.CheckHeader(F("note.docx", "PK\x03\x04 contenu"u8.ToArray())));
        Assert.True(RansomwareGuard.CheckHeader(F("photo.JPG", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2 })));
        Assert.False(RansomwareGuard.CheckHeader(F("chiffre.pdf", RandomNumberGenerator.GetBytes(64))));
        Assert.False(RansomwareGuard.CheckHeader(F("image.png", "GIF89a"u8.ToArray())));
        Assert.Null(RansomwareGuard.CheckHeader(F("texte.txt", "bonjour"u8.ToArray())));
        Assert.Null(RansomwareGuard.CheckHeader(F("vide.pdf", Array.Empty<byte>())));
        Assert.Null(RansomwareGuard.CheckHeader(Path.Combine(dir, "absent.pdf")));
    }
}

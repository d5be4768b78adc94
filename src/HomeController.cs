/*
 * An MVC controller that renders the index view and creates a new 2048-bit RSA key pair on every
 * call to its key action. It returns both keys to the caller as Base64 DER text inside JSON, and
 * keeps no state between requests.
 */
using Microsoft.AspNetCore.Mvc;
using TaxCore.Models;
using static System.Net.Mime.MediaTypeNames;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;

namespace TaxCore.Controllers;

public partial class HomeController : Controller
{
    private readonly ILogger<HomeController> _logger;

    public HomeController(ILogger<HomeController> logger)
    {
        _logger = logger;
    }

    public ActionResult Index()
    {
        return View();
    }
    public ActionResult PubicPrivateMaker()
    {
        RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
        // The key generator draws its randomness from a SecureRandom that wraps
        // CryptoApiRandomGenerator.
        keyPairGenerator.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 2048));
        AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();
        PrivateKeyInfo key = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private);
        // The private key is encoded as PKCS#8 PrivateKeyInfo DER, and its Base64 text is broken
        // into lines of 76 characters.
        var privateKey = Convert.ToBase64String(key.GetDerEncoded(), Base64FormattingOptions.InsertLineBreaks);
        SubjectPublicKeyInfo keyPub = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public);
        // The public key is SubjectPublicKeyInfo DER, and its Base64 text stays on a single line.
        var publicKey = Convert.ToBase64String(keyPub.GetDerEncoded());
        // The JSON property names, privateKey and publicKey, come from the local variable names.
        return Json(new { privateKey, publicKey });
    }
}

using System.Security.Cryptography.X509Certificates;

namespace BRADERIO.Launcher.Platform.Core.Utilities;

public static class AuthenticodeVerifier
{
    /// <summary>
    /// The signing certificate must chain to a trusted root (revocation is not checked) and, when
    /// expectedPublisher is set, its subject's simple name must equal it.
    /// </summary>
    public static void VerifyTrusted(string file, string expectedPublisher)
    {
        X509Certificate2 certificate;
        try
        {
            certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The application executable is not signed.", ex);
        }

        using (certificate)
        using (X509Chain chain = new())
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(certificate))
                throw new InvalidOperationException("The application executable's signature is not trusted.");

            string publisher = certificate.GetNameInfo(X509NameType.SimpleName, false);
            if (!string.IsNullOrWhiteSpace(expectedPublisher) && publisher != expectedPublisher)
                throw new InvalidOperationException($"The application executable is signed by '{publisher}', not '{expectedPublisher}'.");
        }
    }
}

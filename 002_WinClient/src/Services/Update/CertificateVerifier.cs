/*
 * Implements NetSparkle's ISignatureVerifier by comparing Authenticode certificates. It takes the
 * signer certificate of the running assembly and of the downloaded file, requires their subjects
 * to match exactly, and then requires the file's certificate chain to build. Every failure,
 * including a file without a signature, ends in the catch, which logs it and returns false.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using NLog;
using NetSparkle.Interfaces;
using WinClient.Common;
using WinClient.Common.Exceptions;

namespace WinClient.Services.Update;

/// <summary>
/// An update may run only when its installer carries a valid Authenticode signature of the same
/// publisher as this app.
/// </summary>
public class CertificateVerifier : ISignatureVerifier
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public bool VerifySignature(string signature, string filePath)
    {
        try
        {
            var appCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(Assembly.GetExecutingAssembly().Location));
            var fileCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));

            // The ordinal comparison needs the whole subject string to match character for
            // character.
            if (!string.Equals(appCertificate.Subject, fileCertificate.Subject, StringComparison.Ordinal))
            {
                throw new AppUpdateCertificateException($"Update is signed by {fileCertificate.Subject}, not by {appCertificate.Subject}");
            }

            using var chain = new X509Chain();
            // The chain is built with the default X509Chain policy; a false result rejects the
            // file.
            if (!chain.Build(fileCertificate))
            {
                throw new AppUpdateCertificateException($"Update certificate of {fileCertificate.Subject} is not valid");
            }

            return true;
        }
        catch (Exception e)
        {
            // The exceptions thrown above land here too, so every rejection is logged and returns
            // false in one place.
            _logger.Warn(e);
            return false;
        }
    }
}

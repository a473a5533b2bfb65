/*
 * Installs a process-wide TLS certificate check on ServicePointManager for as long as an instance
 * lives and removes it again on Dispose, so it fits around a request in a using block. The request
 * constructor wraps whatever callback was installed before it. Connections from other senders keep
 * that earlier behaviour, while the given request, or any sender when request is null, goes
 * through ValidateSSLCertificate.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.BRCU
{
    public class ServerCertificateValidationScope : IDisposable
    {
        static ServerCertificateValidationScope()
        {
            // An idle time of zero stops pooled connections from being kept for reuse, so later
            // requests open new connections that are checked again.
            ServicePointManager.MaxServicePointIdleTime = 0;
        }

        private readonly RemoteCertificateValidationCallback _callback;

        private BatteryTest.Program BT = new BatteryTest.Program();

        /// <summary>
        /// Installs nothing. _callback stays null, and removing a null delegate in Dispose leaves
        /// the global callback unchanged.
        /// </summary>
        public ServerCertificateValidationScope()
        {
        }

        public ServerCertificateValidationScope(object request)
        {
            // Captured once here, so callbacks added after this point are not consulted by this
            // scope.
            var previous = ServicePointManager.ServerCertificateValidationCallback;
            _callback = (sender, certificate, chain, errors) =>
                sender != request && request != null
                    ? previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors)
                    : ValidateSSLCertificate(sender, certificate, chain, errors);

            ServicePointManager.ServerCertificateValidationCallback += _callback;
        }

        public void Dispose()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
            {
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }
        }

        public bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // Any policy error other than exactly RemoteCertificateChainErrors rejects at
                // once. SslPolicyErrors is a flags value, so chain errors combined with a name
                // mismatch also reject. Chain errors alone pass only when every reported chain
                // status is NoError.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                    {
                        if (chain != null && chain.ChainStatus != null)
                        {
                            foreach (X509ChainStatus status in chain.ChainStatus)
                            {
                                if (status.Status != X509ChainStatusFlags.NoError)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                string subject = certificate2.Subject;

                // After the policy checks, the certificate is accepted only if its subject
                // contains one of these substrings, compared in lower case. Any other subject, or
                // an exception, falls through to false.
                if ( subject.ToLowerInvariant().Contains("mellador") 
                    || subject.ToLowerInvariant().Contains("hp inc")
                    || subject.ToLowerInvariant().Contains(".hpicorp.example")
                    || subject.ToLowerInvariant().Contains(".hp.example")
                    || subject.ToLowerInvariant().Contains(".hpcustomerprograms.example"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("exception in ValidateSSLCertificate: " + ex.Message);
                BT.WriteDebugLogs("Stacktrace: " + ex.StackTrace);
            }
            
            return false;
        }
    }
}

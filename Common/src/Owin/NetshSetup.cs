/*
 * Registers HTTP.sys port settings through netsh so that an OWIN host can listen on plain, SSL and
 * mutual-TLS ports. Callers chain AddPort, AddSslPort and AddMtlsPort to fill one shared port
 * list. Configure then deletes any old URL reservations and certificate bindings for those ports
 * and adds new ones, and GetStartOptions turns the same list into listen URLs for the OWIN hosting
 * start call. Every netsh call goes through ExecuteNetshCommand, which runs netsh directly or
 * passes the arguments to a PowerShell script when the proxy flag is set. IsCertificateBoundToPort
 * reads a binding back to check it.
 */
using Common.Sys;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Hosting;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Common.Owin
{
    public class NetshSetup
    {
        private readonly ILogger _logger;
        private readonly bool _proxyAdminOnIC3ESSBuildAgent;
        /// <summary>
        /// Ports are kept in the order they were added. Configure and GetStartOptions both walk
        /// this list, so add every port before calling either of them.
        /// </summary>
        private readonly List<PortDefinition> _ports;

        public NetshSetup(ILoggerFactory factory, bool proxyAdminOnIC3ESSBuildAgent = false)
        {
            _logger = factory.CreateLogger("NetshSetup");
            _proxyAdminOnIC3ESSBuildAgent = proxyAdminOnIC3ESSBuildAgent;
            _ports = new List<PortDefinition>(2);
        }

        public NetshSetup AddPort(int port)
        {
            _logger.LogInformation($"Adding port {port}");
            // A plain port has no certificate, so Configure gives it a URL reservation only.
            _ports.Add(new PortDefinition { Protocol = "http", Port = port, Mtls = false });
            return this;
        }

        public NetshSetup AddSslPort(int port, X509Certificate2 sslCertificate)
        {
            // A null certificate throws before anything is added, because Configure reads
            // Certificate.Thumbprint for every https entry.
            Throws.IfNull(sslCertificate, nameof(sslCertificate));
            _logger.LogInformation($"Adding ssl port {port} with certificate thumbprint {sslCertificate.Thumbprint}");
            _ports.Add(new PortDefinition { Protocol = "https", Port = port, Certificate = sslCertificate, Mtls = false });
            return this;
        }

        public NetshSetup AddMtlsPort(int port, X509Certificate2 mtlsCertificate)
        {
            Throws.IfNull(mtlsCertificate, nameof(mtlsCertificate));
            _logger.LogInformation($"Adding mtls port {port} with certificate thumbprint {mtlsCertificate.Thumbprint}");
            // The protocol is the same as for an SSL port. Only Mtls = true differs, and it adds
            // clientcertnegotiation=enable to the certificate binding.
            _ports.Add(new PortDefinition { Protocol = "https", Port = port, Certificate = mtlsCertificate, Mtls = true });
            return this;
        }

        public void Configure()
        {
            // Old reservations are removed first because netsh add fails when a binding for the
            // same ip:port or URL already exists.
            CleanHttpSysPortBindings();

            // Each result is and-ed into success, so every command still runs after a failure and
            // the exception comes only at the end.
            bool success = true;

            foreach (PortDefinition port in _ports)
            {
                if (port.Secure)
                {
                    (bool result, _) = ExecuteNetshCommand($@"http add sslcert ipport=0.0.0.0:{port.Port} appid=""{{{ApplicationID}}}"" certhash={port.Certificate.Thumbprint} {(port.Mtls ? "clientcertnegotiation=enable" : string.Empty)}");
                    success &= result;
                }
            }

            // Every port, plain or secure, gets a URL reservation for the wildcard host +, which
            // matches the URLs that GetStartOptions lists.
            foreach (PortDefinition port in _ports)
            {
                (bool result, _) = ExecuteNetshCommand($@"http add urlacl url={port.Protocol}://+:{port.Port}/ user=\Users");
                success &= result;
            }

            if (!success)
            {
                throw new Exception("Failed to configure netsh access");
            }
        }

        private void CleanHttpSysPortBindings()
        {
            // Errors are suppressed because delete fails for a port that was never registered,
            // which is expected before a first setup.
            foreach (PortDefinition port in _ports)
            {
                ExecuteNetshCommand($@"http delete urlacl url={port.Protocol}://+:{port.Port}/", suppressErrors: true);
            }

            foreach (PortDefinition port in _ports)
            {
                if (port.Secure)
                {
                    ExecuteNetshCommand($@"http delete sslcert ipport=0.0.0.0:{port.Port}", suppressErrors: true);
                }
            }
        }

        public StartOptions GetStartOptions()
        {
            var options = new StartOptions();
            foreach (string url in ListPortUrls())
            {
                options.Urls.Add(url);
            }

            return options;
        }

        private ICollection<string> ListPortUrls()
        {
            List<string> urls = new List<string>(_ports.Count);
            foreach (PortDefinition port in _ports)
            {
                string url = $"{port.Protocol}://+:{port.Port}/";
                _logger.LogInformation("Service will listen at {url}, mtls: {mtls}", url, port.Mtls);
                urls.Add(url);
            }

            return urls;
        }

        /// <summary>
        /// This is the GUID of the assembly that declares the runtime type. It throws
        /// IndexOutOfRangeException when that assembly has no GuidAttribute.
        /// </summary>
        private string ApplicationID => ((GuidAttribute)GetType().Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;

        private (bool success, string outStr) ExecuteNetshCommand(string netshArgs, bool suppressErrors = false)
        {
            _logger.LogInformation("{proxyAdminOnIC3ESSBuildAgent} netsh {netshArgs}", _proxyAdminOnIC3ESSBuildAgent ? "_proxyAdminOnIC3ESSBuildAgent" : string.Empty, netshArgs);

            bool useProxyScript = _proxyAdminOnIC3ESSBuildAgent;
            // With the proxy flag set, the netsh arguments are appended to a PowerShell -File call
            // instead of running netsh. In both cases an exit code of 0 counts as success.
            int exitCode = useProxyScript ? Shell.Execute("powershell.exe", @"-File C:\Apps\Scripts\netsh.ps1 " + netshArgs, out string stdout, out string stderr) : Shell.Execute("netsh", netshArgs, out stdout, out stderr);
            if (exitCode == 0)
            {
                _logger.LogTrace(stdout.Trim());
                return (true, stdout);
            }

            // Cleanup calls pass suppressErrors, so their expected failures are logged at trace
            // level rather than as errors. Stdout is returned in both cases.
            if (suppressErrors)
            {
                _logger.LogTrace(stdout.Trim());
            }
            else
            {
                _logger.LogError(stdout.Trim());
            }

            return (false, stdout);
        }

        public bool IsCertificateBoundToPort(string thumbprint, int port, bool mtls)
        {
            (bool success, string outStr) = ExecuteNetshCommand($@"http show sslcert ipport=0.0.0.0:{port}");
            // A binding matches only if the show command succeeds, the output contains the
            // thumbprint (matched case-insensitively anywhere), and a Client Certificate line
            // reads Enabled for mTLS or Disabled otherwise.
            Regex mtlsPattern = new Regex($@"Client Certificate\s*:\s*{(mtls ? "Enabled" : "Disabled")}");
            return success && outStr.IndexOf(thumbprint, StringComparison.OrdinalIgnoreCase) >= 0 && mtlsPattern.IsMatch(outStr);
        }
    }
}

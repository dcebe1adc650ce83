// Stand-in for System.Security.Cryptography.X509Certificates.X509Store (Windows certificate stores, e.g.
// LocalMachine\My, which throw on Linux). Compiled as source into the caller's project so it takes the
// framework type's place there; the store is the folder <state>/certificates/<Location>/<StoreName>/.

using System;
using System.IO;

namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class X509Store : IDisposable
    {
        private static readonly object StoreLock = new object();

        private readonly StoreName _storeName;
        private OpenFlags _flags;
        private bool _opened;

        public X509Store(StoreName storeName, StoreLocation storeLocation)
        {
            _storeName = storeName;
            Location = storeLocation;
        }

        public string Name
        {
            get { return _storeName.ToString(); }
        }

        public StoreLocation Location { get; }

        public X509Certificate2Collection Certificates
        {
            get
            {
                X509Certificate2Collection certificates = new X509Certificate2Collection();
                if (!_opened || !Directory.Exists(Folder))
                {
                    return certificates;
                }
                lock (StoreLock)
                {
                    foreach (string file in Directory.GetFiles(Folder))
                    {
                        X509Certificate2 certificate = Load(file);
                        if (certificate != null)
                        {
                            certificates.Add(certificate);
                        }
                    }
                }
                return certificates;
            }
        }

        private string Folder
        {
            get
            {
                string state = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
                if (string.IsNullOrEmpty(state))
                {
                    state = Path.Combine(AppContext.BaseDirectory, "WindowsHost");
                }
                return Path.Combine(state, "certificates", Location.ToString(), Name);
            }
        }

        public void Open(OpenFlags flags)
        {
            if ((flags & OpenFlags.OpenExistingOnly) != 0 && !Directory.Exists(Folder))
            {
                throw new CryptographicException("The system cannot find the file specified.");
            }
            _flags = flags;
            _opened = true;
        }

        public void Add(X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            CheckWritable();
            lock (StoreLock)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, certificate.Thumbprint + ".cer"), certificate.RawData);
            }
        }

        public void Remove(X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            CheckWritable();
            lock (StoreLock)
            {
                if (!Directory.Exists(Folder))
                {
                    return;
                }
                foreach (string file in Directory.GetFiles(Folder))
                {
                    X509Certificate2 stored = Load(file);
                    if (stored != null && string.Equals(stored.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                    }
                    stored?.Dispose();
                }
            }
        }

        public void Close()
        {
            _opened = false;
        }

        public void Dispose()
        {
            Close();
        }

        private void CheckWritable()
        {
            if (!_opened || (_flags & (OpenFlags.ReadWrite | OpenFlags.MaxAllowed)) == 0)
            {
                throw new CryptographicException("The X509 certificate store is read-only.");
            }
        }

        private static X509Certificate2 Load(string file)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            try
            {
                if (extension == ".cer" || extension == ".crt" || extension == ".pem")
                {
                    return X509CertificateLoader.LoadCertificateFromFile(file);
                }
                if (extension == ".pfx")
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(file, null);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException)
            {
            }
            return null;
        }
    }
}

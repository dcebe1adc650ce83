// Stand-in for Microsoft.Owin.Security.DataProtection (Katana): IDataProtector, and the per-app protector made with
// IAppBuilder.CreateDataProtector; the encryption is ASP.NET Core Data Protection's (an ephemeral key ring per app).
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.DataProtection;
using AspNetDataProtector = Microsoft.AspNetCore.DataProtection.IDataProtector;
using OwinDataProtector = Microsoft.Owin.Security.DataProtection.IDataProtector;

namespace Microsoft.Owin.Security.DataProtection
{
    /// <summary>Encrypts and authenticates data so that only the same protector can read it back.</summary>
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        /// <summary>The original data; throws when the data was changed or protected by another protector.</summary>
        byte[] Unprotect(byte[] protectedData);
    }

    /// <summary>An <see cref="IDataProtector"/> over an ASP.NET Core data protector.</summary>
    internal sealed class AspNetCoreDataProtector : IDataProtector
    {
        private readonly AspNetDataProtector _inner;

        public AspNetCoreDataProtector(AspNetDataProtector inner)
        {
            _inner = inner;
        }

        public byte[] Protect(byte[] userData)
        {
            return _inner.Protect(userData);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return _inner.Unprotect(protectedData);
        }
    }
}

namespace Owin
{
    /// <summary>Makes data protectors that belong to one OWIN app.</summary>
    public static class AppBuilderDataProtectionExtensions
    {
        private const string ProviderKey = "Microsoft.Owin.Security.DataProtection.Provider";

        /// <summary>
        /// A protector for <paramref name="purposes"/> from the app's key ring (made on first use and kept in
        /// <see cref="IAppBuilder.Properties"/>, in memory only): the same purposes on the same app give
        /// protectors that read each other's data; data of another app or an earlier run does not unprotect.
        /// </summary>
        public static OwinDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (purposes == null || purposes.Length == 0)
            {
                throw new ArgumentException("At least one purpose is needed.", nameof(purposes));
            }
            if (!(app.Properties.TryGetValue(ProviderKey, out object value) && value is IDataProtectionProvider provider))
            {
                provider = new EphemeralDataProtectionProvider();
                app.Properties[ProviderKey] = provider;
            }
            return new Microsoft.Owin.Security.DataProtection.AspNetCoreDataProtector(provider.CreateProtector((IEnumerable<string>)purposes));
        }
    }
}

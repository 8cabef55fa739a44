// Stand-in for Lextm.SharpSnmpLib.Security (no registry here serves it): the SNMPv3 USM providers the device code
// names. SNMPv3 is not implemented by this stand-in (its requests fail with SnmpException), so they only carry names.
namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider { }

    public interface IPrivacyProvider { }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) { }
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) { }
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) { }
    }

    public sealed class DESPrivacyProvider : IPrivacyProvider
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) { }
    }
}

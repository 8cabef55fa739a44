using System;
using System.IO;
using ConfigInformation;
using PixAuthenticationHandler;
using PixRegistryAccess;
using Xunit;
using ZalneRen;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, which these need because they share
/// static DefaultValues and registry state.
/// </summary>
[Collection("service state")]
public class AuthAndConfigTests
{
    [Fact]
    public void RefreshTokensAreStoredEncryptedAndRefusedWhenAltered()
    {
        DefaultValues.TenantID = "tenant-a";
        PixAuthHandler.SetRT(PixAuthHandler.Auth.AuthUser, "rt-secret", "carol");
        Assert.Equal("rt-secret", PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthUser, "carol"));

        RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(DefaultValues.RegUserNamePath, "carol") + "RT", true);
        string stored = (string)key.GetValue("Token");
        Assert.DoesNotContain("rt-secret", stored);
        // Dropping the first character of the stored text must be enough for GetRT to refuse it
        // and give an empty string instead of throwing.
        key.SetValue("Token", stored.Substring(1));
        key.Close();
        Assert.Equal(string.Empty, PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthUser, "carol"));
    }

    [Fact]
    public void TenantConfigurationSetsTheServiceUrlsAndFeatures()
    {
        string json = @"{""name"":""Acme"",""clientTaskPollTimeInterval"":5000,
            ""_links"":{""px:printers"":{""href"":""https://api.test/v1/tenants/t/printers""},
                        ""px:workstations"":{""href"":""https://api.test/v1/tenants/t/workstations""},
                        ""px:printjobs"":[{""href"":""https://api.test/v1/tenants/t/printjobs""}]},
            ""_embedded"":{""productsAndFeatures"":{""features"":{""PRINT_LATER"":{""enabled"":true}},""products"":{}}}}";

        // The first write reports OBJECTS_CHANGED; the identical second write finds nothing
        // changed and reports OK.
        Assert.Equal(DefaultValues.ErrorCodes.OBJECTS_CHANGED, ConfigInfoUtils.WriteConfigInfo(json));
        Assert.Equal(DefaultValues.ErrorCodes.OK, ConfigInfoUtils.WriteConfigInfo(json));
        ConfigInfo config = ConfigInfoUtils.getConfiguration();
        Assert.Equal("https://api.test/v1/tenants/t/printers", DefaultValues.PrinterURL);
        Assert.Equal("https://api.test/v1/tenants/t/workstations", DefaultValues.WSURL);
        Assert.Equal("https://api.test/v1/tenants/t/printjobs", config.Jobs);
        Assert.True(config.isFreedomProduct);
        Assert.True(config.enablePrintLater);
        // The JSON names no language, so "en" is the fallback.
        Assert.Equal("en", config.defaultlanguage);
        Assert.Equal(5000, DefaultValues.taskManagerRetry);
        // Malformed JSON gives INVALID_PARAMETERS rather than an exception, and the configuration
        // read above is kept.
        Assert.Equal(DefaultValues.ErrorCodes.INVALID_PARAMETERS, ConfigInfoUtils.WriteConfigInfo("{not json"));
    }
}

namespace Calvavio.ErcCoreServer.Services;

/// <summary>Settings of the section "CloudAuth": the cloud device API and the account login.</summary>
public sealed class CloudAuthOptions
{
    public string CloudApiBaseUrl { get; set; } = "";
    public string Authority { get; set; } = "";
    public string Audience { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string Scope { get; set; } = "";
    public string LogoutReturnUrl { get; set; } = "";
}

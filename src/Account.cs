/*
 * Groups one account's name, identifiers and tokens as public fields, with no checks or logic.
 */
namespace StargateExpedition
{
    internal sealed class Account
    {
        public string Name;
        public string Uuid;
        public string MinecraftToken;
        public string RefreshToken;
        public string Xuid;
        public string ClientId;
    }
}

using System;
using System.Net;

namespace Personnel.Cards;

public static partial class VaultClient
{
    /// <summary>A vault answer that was not what the call expected.</summary>
    public sealed class VaultException : Exception
    {
        public VaultException(HttpStatusCode status, string body)
            : base($"the vault answered {(int)status}: {Trim(body)}") { }
    }

    /// <summary>One step of the Link flow, reported to BeginConnect's callback.</summary>
    public sealed class VaultConnectState
    {
        public enum Phase { Waiting, Connected, Expired, Failed }

        public Phase State;
        public string UserCode;
        public string VerifyUrl;
        public string UserName;
        public string Message;
    }

    /// <summary>What an upload came to; Ok only for a newly published card.</summary>
    public sealed class VaultUploadResult
    {
        public bool Ok;
        public bool Duplicate;
        public string Code;
        public string Url;
        public string Message;
    }
}

namespace dalraRa.Common
{
    /// <summary>The numbers of the tools' messages under the names the tools give them (the texts are in Strings.resx).</summary>
    public static partial class ErrorCodes
    {
        public const int BAGPFunc_80004 = 80004;
        public const int BAGPFunc_80189 = 80189;
        public const int BAGPFunc_80190 = 80190;
        public const int BAGPFunc_80191 = 80191;
    }
}

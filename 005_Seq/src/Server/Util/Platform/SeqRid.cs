namespace Seq.Server.Util.Platform
{
    public static class SeqRid
    {
        public const string Current = 
#if win81_x64
            "win81-x64"
#else
            "unknown"
#endif
            ;
    }
}

namespace SolmeRo.CURL
{
    public class CURLConfig
    {
        /// <summary>
        /// Progress of a transfer to a phone. Numbering starts at 1, so a device that never had a
        /// transfer holds 0, which is not a named state.
        /// </summary>
        public enum UpgradeState
        {
            TRYING = 1,
            CONNECT_FAIL,
            LOGIN_FAIL,
            LOGIN_DONE,
            UPLOADING,
            UPLOAD_FAIL,
            COMPLETE,
        }

        /// <summary>
        /// Models, in lower case, whose web login page gives the nonce in its body rather than in
        /// the auth cookie.
        /// </summary>
        public static readonly string[] SpecifyModel = { "x3" };
    }
}

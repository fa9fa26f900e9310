/*
 * Holds the inputs and the error result of an upload as plain mutable objects. BoxArguments
 * carries credentials, tokens, the local file path, the target name and the redirect address;
 * BoxUploadResponse carries the code, status and message of the last recorded failure. Neither
 * class validates its values.
 */
namespace BoxHelper
{
    public class BoxArguments
    {
        private string strClientId;
        private string strClientSecret;
        private string strAccessToken;
        private string strRefreshToken;
        private string strFilePath;
        private string strOutputFileName;
        private string strRedirectUri;
        /// <summary>
        /// False until the uploader's authenticated-session handler stores refreshed tokens into
        /// AccessToken and RefreshToken and sets it.
        /// </summary>
        private bool bAccessTokenChanged;

        public string ClientID
        {
            get { return strClientId; }
            set { strClientId = value; }
        }

        public string ClientSecret
        {
            get { return strClientSecret; }
            set { strClientSecret = value; }
        }

        public string AccessToken
        {
            get { return strAccessToken; }
            set { strAccessToken = value; }
        }

        public string RefreshToken
        {
            get { return strRefreshToken; }
            set { strRefreshToken = value; }
        }

        public string FilePath
        {
            get { return strFilePath; }
            set { strFilePath = value; }
        }

        /// <summary>
        /// The uploader overwrites this with a timestamped name when the root folder already holds
        /// a file of this name.
        /// </summary>
        public string OutputFileName
        {
            get { return strOutputFileName; }
            set { strOutputFileName = value; }
        }

        /// <summary>
        /// Must parse as an absolute URI; the uploader builds a Uri from it outside its try block,
        /// so a bad or null value throws out of the upload call.
        /// </summary>
        public string RedirectUrl
        {
            get { return strRedirectUri; }
            set { strRedirectUri = value; }
        }


        public bool AccessTokenChanged
        {
            get { return bAccessTokenChanged; }
            set { bAccessTokenChanged = value; }
        }

        public BoxArguments()
        {
            bAccessTokenChanged = false;
        }
    }

    public class BoxUploadResponse
    {   private string strErrorCode;
        private string strErrorStatus;
        private string strErrorMessage;

        /// <summary>
        /// Fields start as empty strings, so a response with no recorded failure returns "" rather
        /// than null.
        /// </summary>
        public BoxUploadResponse()
        {
            strErrorCode = "";
            strErrorStatus = "";
            strErrorMessage = "";
        }

        public string ErrorCode
        {
            get { return strErrorCode; }
            set { strErrorCode = value; }
        }

        public string ErrorStatus
        {
            get { return strErrorStatus; }
            set { strErrorStatus = value; }
        }

        public string ErrorMessage
        {
            get { return strErrorMessage; }
            set { strErrorMessage = value; }
        }
    }
}

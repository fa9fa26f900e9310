/*
 * Uploads one local file into the Box root folder from the command line. It copies the two tokens,
 * the file path and the name to use in Box into the helper's boxArgs, then runs CallBoxUpload
 * once. It prints the stored name on success, or the error status, code and message from
 * boxResponse on failure. It exits with 0 on success and 1 otherwise.
 */
using System;
using System.IO;

namespace BoxHelper.Example
{
    /// <summary>
    /// Uploads one file into the root folder of the Box account.
    /// Usage: ACCESS_TOKEN REFRESH_TOKEN FILE [NAME_IN_BOX]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ACCESS_TOKEN REFRESH_TOKEN FILE [NAME_IN_BOX]");
                return 1;
            }
            BoxUploaderHelper helper = new BoxUploaderHelper();
            // Example application values; the stand-in for the Box service does not check them.
            helper.boxArgs.ClientID = "example-client-id";
            helper.boxArgs.ClientSecret = "example-client-secret";
            helper.boxArgs.RedirectUrl = "http://localhost/callback";
            helper.boxArgs.AccessToken = args[0];
            helper.boxArgs.RefreshToken = args[1];
            helper.boxArgs.FilePath = args[2];
            // The default name is the last part of the path, so "data/r.pdf" is stored as "r.pdf".
            helper.boxArgs.OutputFileName = args.Length > 3 ? args[3] : Path.GetFileName(args[2]);

            bool bUploaded = helper.CallBoxUpload();
            // This is checked whether or not the upload succeeded, because the pair can be swapped
            // during the call. The old refresh token may then no longer be accepted, so the new
            // pair has to be kept.
            if (helper.boxArgs.AccessTokenChanged)
            {
                Console.WriteLine("tokens refreshed, save the new pair: " + helper.boxArgs.AccessToken + " " + helper.boxArgs.RefreshToken);
            }
            if (bUploaded)
            {
                // The name is read after the call because the helper can change it when the name
                // is already taken in the folder.
                Console.WriteLine("stored as " + helper.boxArgs.OutputFileName);
                return 0;
            }
            BoxUploadResponse response = helper.boxResponse;
            Console.WriteLine("failed: " + response.ErrorStatus + " " + response.ErrorCode + " " + response.ErrorMessage);
            return 1;
        }
    }
}

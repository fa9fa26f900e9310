// Stands in for the Box SDK (Box.V2) and the Box sign-in service behind it: the client, its
// configuration and its OAuth session. The account's valid token pair is the two lines of
// BOX_ROOT/tokens (access token, then refresh token).
using System;
using System.IO;
using System.Security.Cryptography;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Managers;

namespace Box.V2
{
    public class BoxClient
    {
        public BoxClient(IBoxConfig config, OAuthSession session)
        {
            Auth = new BoxAuth(session);
            FilesManager = new BoxFilesManager(Auth);
            FoldersManager = new BoxFoldersManager(Auth);
        }

        public BoxAuth Auth { get; }

        public BoxFilesManager FilesManager { get; }

        public BoxFoldersManager FoldersManager { get; }
    }
}

namespace Box.V2.Config
{
    public interface IBoxConfig
    {
    }

    public class BoxConfig : IBoxConfig
    {
        // The stand-in checks neither the client id and secret nor the redirect URL.
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
        }
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        public OAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        public string AccessToken { get; }

        public string RefreshToken { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session)
        {
            Session = session;
        }

        public OAuthSession Session { get; }
    }

    public class BoxAuth
    {
        private OAuthSession session;

        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;

        public event EventHandler SessionInvalidated;

        internal BoxAuth(OAuthSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Runs before every manager call. A valid access token goes on; a valid refresh token is
        /// swapped for a new random pair, which the account and this client keep; anything else
        /// invalidates the session.
        /// </summary>
        internal void CheckSession()
        {
            string path = Path.Combine(BoxAccount.Root, "tokens");
            string[] pair = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            if (pair.Length >= 2 && session.AccessToken == pair[0])
            {
                return;
            }
            if (pair.Length >= 2 && session.RefreshToken == pair[1])
            {
                session = new OAuthSession(NewToken(), NewToken(), 3600, "bearer");
                File.WriteAllLines(path, new[] { session.AccessToken, session.RefreshToken });
                SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(session));
                return;
            }
            SessionInvalidated?.Invoke(this, EventArgs.Empty);
            throw new BoxSessionInvalidatedException("The access and refresh tokens are no longer valid; sign in again.");
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
    }
}

/*
 * Sends a GET or an upload to a URL as the user of a Windows session. It takes that session's user
 * token, drops any impersonation on the thread, duplicates the token, loads the user's profile and
 * impersonates the user while making up to four requests. The attempts differ only in proxy setup:
 * no proxy, then the system proxy with DefaultCredentials, then with DefaultNetworkCredentials,
 * then with no credentials. The first attempt that returns supplies the result, failures are only
 * logged, and null comes back when all four throw. Native handles and the profile are released in
 * finally blocks, innermost first.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using BelvoVik.Tac.ClientServices.Common.Core.Native;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class ContentDownloader
    {
        /// <summary>
        /// Runs once before first use and creates the shared logger. Turning off Expect100Continue
        /// affects the whole process, so later uploads here and elsewhere send their body without
        /// waiting for a 100-Continue reply.
        /// </summary>
        static ContentDownloader()
        {
            Log = new CommandMonitor("EngineEventSource");
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Downloads content of the web page
        /// </summary>
        internal static byte[] DownloadContent(string url, int timeout)
        {
            // A null upload makes every attempt below take the DownloadData branch.
            return ContentDownloader.DownloadContent(url, null, timeout);
        }

        internal static byte[] DownloadContent(string url, byte[] upload, int timeout)
        {
            // The session id is fetched first because the token query below needs it.
            uint sessionId = SessionManagement.GetSessionId();
            bool protocolsSet = false;
            try
            {
                // SecurityProtocol is process-wide state, so this also changes the protocols used
                // by other callers in the process. If the combined value throws, the fallback
                // below tries TLS alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                protocolsSet = true;
            }
            catch (Exception ex)
            {
                Log.Info("ContentDownloader.DownloadContent(). Unable to set TLS protocol. Err: " + ex.Message);
            }

            if (!protocolsSet)
            {
                try
                {
                    // A failure here is ignored, and the request goes ahead with whatever
                    // protocols were already in effect.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                }
                catch
                {
                }
            }

            IntPtr userToken;
            // This throws before the outer try, so no token handle exists yet that would need
            // closing.
            if (!SessionManagement.WTSQueryUserToken(sessionId, out userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "User token query failed.");
            }

            // The outer finally closes userToken on every exit path, including the throw after the
            // revert block.
            try
            {
                IntPtr hDupToken = IntPtr.Zero;
                // This flag is set only after a successful LoadUserProfile, so the finally unloads
                // only a profile that was actually loaded.
                bool profileLoaded = false;

                NativeMethods.ProfileInfo profileInfo = new NativeMethods.ProfileInfo();

                // Reverting first makes the token and profile calls run as the process identity
                // rather than under some earlier impersonation. If it fails, control skips to the
                // InvalidOperationException below.
                if (NativeMethods.RevertToSelf())
                {
                    try
                    {
                        // This makes a separate primary token with full access for the profile
                        // load and the impersonation. The original token stays owned by the outer
                        // finally.
                        if (!NativeMethods.DuplicateTokenEx(
                                userToken,
                                NativeMethods.TOKEN_ASSIGN_PRIMARY | NativeMethods.TOKEN_ALL_ACCESS,
                                IntPtr.Zero,
                                NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                                NativeMethods.TOKEN_TYPE.TokenPrimary,
                                out hDupToken))
                        {
                            throw new InvalidOperationException(
                                "Unable to duplicate current user token. Error: " +
                                Marshal.GetLastWin32Error().ToString() + ".");
                        }
                        using (WindowsIdentity newId = new WindowsIdentity(hDupToken))
                        {
                            // dwSize must hold the marshalled struct size before LoadUserProfile
                            // reads the struct.
                            profileInfo.dwSize = Marshal.SizeOf(profileInfo);
                            profileInfo.lpUserName = newId.Name;
                            // PI_NOUI keeps LoadUserProfile from showing any user interface.
                            profileInfo.dwFlags = NativeMethods.PI_NOUI;
                            // Loading the profile makes the user's per-user registry settings
                            // available while impersonating. A failure throws, and the finally
                            // still closes hDupToken.
                            profileLoaded = NativeMethods.LoadUserProfile(hDupToken, ref profileInfo);
                            if (!profileLoaded)
                            {
                                throw new InvalidOperationException(
                                    "Unable to load user profile. Error: " +
                                    Marshal.GetLastWin32Error().ToString() + ".");
                            }

                            // All four attempts run as the user. The impersonation context is
                            // undone when this using ends, before the finally unloads the profile.
                            using (newId.Impersonate())
                            {
                                try
                                {
                                    // Attempt 1 connects directly, with Proxy set to null. The
                                    // User-Agent suffix CS1 to CS4 records which attempt made a
                                    // request, followed by the assembly version.
                                    WebClient c = new OwnWebClient(timeout);
                                    c.Headers.Add("User-Agent", "TAC CS1/" + Assembly.GetExecutingAssembly().GetName().Version);
                                    c.Proxy = null;
                                    // A null or empty body means GET through DownloadData; any
                                    // other body is sent with UploadData.
                                    if ((upload == null) || (upload.Length == 0))
                                        return c.DownloadData(url);
                                    else
                                        return c.UploadData(url, upload);
                                }
                                catch (WebException wex)
                                {
                                    // ProtocolError means the server answered with an error
                                    // status. Either kind is logged at Info level, and control
                                    // falls through to the next attempt.
                                    if (wex.Status == WebExceptionStatus.ProtocolError)
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data (no-proxy) from URL: \"" + url + "\". Error: "  + Convert.ToString(wex));
                                    else
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". #7451. Error: " + Convert.ToString(wex));
                                }
                                catch (Exception ex)
                                {
                                    // Non-web exceptions are logged as warnings and also fall
                                    // through to the next attempt.
                                    Log.Warning("ContentDownloader.DownloadContent(). Error downloading data (no-proxy) from URL: \"" + url + "\". Error: " + Convert.ToString(ex));
                                }

                                // Attempt 2 uses the system proxy settings read under the
                                // impersonated user, authenticating with DefaultCredentials.
                                try
                                {
                                    WebClient c = new OwnWebClient(timeout);
                                    c.Headers.Add("User-Agent", "TAC CS2/" + Assembly.GetExecutingAssembly().GetName().Version);
                                    IWebProxy p = WebRequest.GetSystemWebProxy();
                                    p.Credentials = CredentialCache.DefaultCredentials;
                                    c.Proxy = p;
                                    if ((upload == null) || (upload.Length == 0))
                                        return c.DownloadData(url);
                                    else
                                        return c.UploadData(url, upload);
                                }
                                catch (WebException wex)
                                {
                                    if (wex.Status == WebExceptionStatus.ProtocolError)
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(wex));
                                    else
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". #7452. Error: " + Convert.ToString(wex));
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("ContentDownloader.DownloadContent(). Error downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(ex));
                                }

                                // Attempt 3 is the same as attempt 2 but authenticates with
                                // DefaultNetworkCredentials.
                                try
                                {
                                    WebClient c = new OwnWebClient(timeout);
                                    c.Headers.Add("User-Agent", "TAC CS3/" + Assembly.GetExecutingAssembly().GetName().Version);
                                    IWebProxy p = WebRequest.GetSystemWebProxy();
                                    p.Credentials = CredentialCache.DefaultNetworkCredentials;
                                    c.Proxy = p;
                                    if ((upload == null) || (upload.Length == 0))
                                        return c.DownloadData(url);
                                    else
                                        return c.UploadData(url, upload);
                                }
                                catch (WebException wex)
                                {
                                    if (wex.Status == WebExceptionStatus.ProtocolError)
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(wex));
                                    else
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". #7453. Error: " + Convert.ToString(wex));
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("ContentDownloader.DownloadContent(). Error downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(ex));
                                }

                                try
                                {
                                    // Attempt 4 uses the system proxy but sets Credentials to
                                    // null, so no proxy credentials are offered.
                                    WebClient c = new OwnWebClient(timeout);
                                    c.Headers.Add("User-Agent", "TAC CS4/" + Assembly.GetExecutingAssembly().GetName().Version);
                                    IWebProxy p = WebRequest.GetSystemWebProxy();
                                    p.Credentials = null;
                                    c.Proxy = p;
                                    if ((upload == null) || (upload.Length == 0))
                                        return c.DownloadData(url);
                                    else
                                        return c.UploadData(url, upload);
                                }
                                catch (WebException wex)
                                {
                                    if (wex.Status == WebExceptionStatus.ProtocolError)
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(wex));
                                    else
                                        Log.Info("ContentDownloader.DownloadContent(). Web error when downloading data from URL: \"" + url + "\". #7454. Error: " + Convert.ToString(wex));
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("ContentDownloader.DownloadContent(). Error downloading data from URL: \"" + url + "\". Error: " + Convert.ToString(ex));
                                }
                            }
                        }
                        // This is reached only when each of the four attempts threw, so callers
                        // get null rather than an exception for network failures.
                        return null;
                    }
                    finally
                    {
                        // The profile is unloaded only if it loaded and returned a handle. This
                        // runs before hDupToken is closed, because UnloadUserProfile takes that
                        // token.
                        if (profileLoaded && (profileInfo.hProfile != IntPtr.Zero))
                        {
                            NativeMethods.UnloadUserProfile(hDupToken, profileInfo.hProfile);
                        }

                        if (hDupToken != IntPtr.Zero)
                        {
                            NativeMethods.CloseHandle(hDupToken);
                        }
                    }
                }
                // This is reached only when RevertToSelf returned false; otherwise the block above
                // returns or throws.
                throw new InvalidOperationException(
                    "Unable to revert impersonation. Error: " + Marshal.GetLastWin32Error().ToString() + ".");
            }
            finally
            {
                // The session token is released last, after the duplicate and the profile.
                if (userToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(userToken);
                }
            }
        }

        /// <summary>
        /// This logger is created once in the static constructor and shared by all calls.
        /// </summary>
        private static readonly CommandMonitor Log;

    }
}

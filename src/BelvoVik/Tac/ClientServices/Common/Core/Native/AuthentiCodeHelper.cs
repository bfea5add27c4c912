/*
 * Decides whether a signed file or a pair of certificates belongs to an expected signer, using the
 * Windows trust API first and built-in issuer, subject and root certificate values as a fallback.
 * IsTrusted asks WinVerifyTrust for a verdict and falls back only when that verdict is
 * CERT_E_CHAINING. The fallback reads the file's signing certificate, matches its issuer and
 * subject by case-insensitive prefix against the built-in lists, builds a chain that tolerates an
 * unknown authority, and accepts the file if the chain's top element matches one of the built-in
 * roots. IsChildCertificateExpected applies the same prefix and root checks to two certificates
 * and requires both to pass. The static constructor turns the encoded roots into certificate
 * objects before either method runs. IsTrusted records its outcome in two static fields that
 * LastReturnCode and LastErrorCode read back, so those values describe only the latest IsTrusted
 * call from any thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Represents functionality used to interface with authentiCode primitives.
    /// </summary>
    internal class AuthentiCodeHelper
    {
        #region Constants

        /// <summary>
        /// The generic verify V2 identifier.
        /// </summary>
        private const String WinTrustActionGenericVerifyV2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        #endregion

        /// <summary>
        /// The list of Target Issuer strings, used to determine whether a signature is expected.
        /// </summary>
        private static readonly string[] TargetIssuerList = new[] {
            Encoding.ASCII.GetString(Convert.FromBase64String("T1U9RGlnaUNlcnQgSW5jLE9VPXd3dy5kaWdpY2VydC5j\r\nb20sQ049RGlnaUNlcnQgSGlnaCBBc3N1cmFuY2UgRVYgUm9vdCBDQQ==")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Uj0zTjEwRVhUVkRJR0lDRVJUQ0FIQTM4NEc1")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049VmVyaVNpZ24gQ2xhc3MgMyBFeHRlbmRlZCBWYWxpZGF0aW9uIFNIQTI1NiBUaW1lc3RhbXBpbmcgQ0EsT1U9RGlnaUNlcnQgVHJ1c3QgTmV0d29yayxPPVZlcmlTaWduLCBJbmMuLEM9VVM=")),
            Encoding.ASCII.GetString(Convert.FromBase64String("TT1WSVJfUEthdGlmaWthdGpvbmdzc3lzdGVtIDEsTz1WZXJhbHQgQUIsQz1TRQ=="))
        };


        /// <summary>
        /// The list of Target Issuer Roots as a certificate
        /// </summary>
        private static readonly string[] TargetIssuerRoot = new[] {
            Encoding.ASCII.GetString(Convert.FromBase64String(
                "TUlJRHhUQ0NBcTJnQXdJQkFnSVFBcXhjSm1vTFFKdVBDM255cmtZbGR6QU5CZ2txaGtpRzl3MEJB\r\nUVVGQURCcwpNUXN3Q1FZRFZRUUdFd0pWVXpFVk1CTUdBMVVFQ2hNTVJHbG5hVU5sY25RZ1NXNWpN\r\nUmt3RndZRFZRUUxFeEIzCmQzY3VaR2xuYVdObGNuUXVZMjl0TVNzd0tRWURWUVFERXlKRWFXZHBR\r\nMlZ5ZENCSWFXZG9JRUZ6YzNWeVlXNWoKWlNCRlZpQlNiMjkwSUVOQk1CNFhEVEEyTVRFeE1EQXdN\r\nREF3TUZvWERUTXhNVEV4TURBd01EQXdNRm93YkRFTApNQWtHQTFVRUJoTUNWVk14RlRBVEJnTlZC\r\nQW9UREVScFoybERaWEowSUVsdVl6RVpNQmNHQTFVRUN4TVFkM2QzCkxtUnBaMmxqWlhKMExtTnZi\r\nVEVyTUNrR0ExVUVBeE1pUkdsbmFVTmxjblFnU0dsbmFDQkJjM04xY21GdVkyVWcKUlZZZ1VtOXZk\r\nQ0JEUVRDQ0FTSXdEUVlKS29aSWh2Y05BUUVCQlFBRGdnRVBBRENDQVFvQ2dnRUJBTWJNNVhQbQor\r\nOVM3NVMwdE1xYmY1WUUveWMwbFNiWnhLc1BWbERSbm9nb2NzRjlwcGtDeHhMZXlqOUNZcEtsQldU\r\nclQzSlRXClBOdDBPS1JLekUwbGd2ZEtwVk1TT083elNXMXhrWDVqdHF1bVg4T2toUGhQWWxHKytN\r\nWHMyemlTNHdibENKRU0KeENoQlZmdkxXb2tWZm5Ib05iOU5jZ2s5dmpvNFVGdDNNUnVOczhja1Ja\r\ncW5yRzBBRkZvRXQ3b1Q2MUVLbUVGQgpJazVsWVllQlFWQ21lVnlKM2hsS1Y5VXU1bDBjVXl4K21N\r\nMGFCaGFrYUhQUU5BUVRYS0Z4MDFwOFZkdGVaT0UzCmh6QldCT1VSdENtQUV2RjVPWWlpQWhGOEoy\r\nYTNpTGQ0OHNvS3FEaXJDbVRDdjJaZGxZVEJvU1VlaDEwYVVBc2cKRXN4QnUyNExVVGk0UzhzQ0F3\r\nRUFBYU5qTUdFd0RnWURWUjBQQVFIL0JBUURBZ0dHTUE4R0ExVWRFd0VCL3dRRgpNQU1CQWY4d0hR\r\nWURWUjBPQkJZRUZMRSt3MmtEK0w5SEFkU1lKaG9JQXU5alpDdkRNQjhHQTFVZEl3UVlNQmFBCkZM\r\nRSt3MmtEK0w5SEFkU1lKaG9JQXU5alpDdkRNQTBHQ1NxR1NJYjNEUUVCQlFVQUE0SUJBUUFjR2dh\r\nWDNOZWMKbnp5SVpnWUlWeUhiSVVmNEttZXF2eGd5ZGtBUVY4R0s4M3JaRVdXT05mcWUvRVcxbnRs\r\nTU1VdTRrZWhETEk2egplTTdiNDFONWNkYmxJWlFCMmxXSG1pUms5b3Btek42Y044Mm9OTEZwbXlQ\r\nSW5uZ2lLM0JENDFWSE1XRVo3MWpGCmhTOU9NUGFnTVJZanlPZmlaUll6eTc4YUc2QTkrTXBlaXpH\r\nTFlBaUpMUXdHWEZLM3hQa0ttTkVWWDU4U3ZudzIKWXppOVJLUi81Q1lyQ3NTWGFRM3BqT0xBRUZl\r\nNHlIWVNrVlh5U0duWXZDb0NXdzlFMUNBeDIvUzZjQ1pka0dDZQp2RXNYQ1MrMHl4NURhTWtISjhI\r\nU1hQZnFJYmxvRXB3OG5MK2UvSUJjbTJQTjdFZXFKU2Rub0RmekFJSjlWTmVwCitPa3VFNk4zNkI5\r\nSw==")),
            Encoding.ASCII.GetString(Convert.FromBase64String(
                "TUlJRjJEQ0NBOENnQXdJQkFnSVFUS3I1eXR0amIrQWY5MDdZV3dPR25UQU5CZ2txaGtpRzl3MEJB\r\nUXdGQURDQgpoVEVMTUFrR0ExVUVCaE1DUjBJeEd6QVpCZ05WQkFnVEVrZHlaV0YwWlhJZ1RXRnVZ\r\nMmhsYzNSbGNqRVFNQTRHCkExVUVCeE1IVTJGc1ptOXlaREVhTUJnR0ExVUVDaE1SUTA5TlQwUlBJ\r\nRU5CSUV4cGJXbDBaV1F4S3pBcEJnTlYKQkFNVElrTlBUVTlFVHlCU1UwRWdRMlZ5ZEdsbWFXTmhk\r\nR2x2YmlCQmRYUm9iM0pwZEhrd0hoY05NVEF3TVRFNQpNREF3TURBd1doY05Nemd3TVRFNE1qTTFP\r\nVFU1V2pDQmhURUxNQWtHQTFVRUJoTUNSMEl4R3pBWkJnTlZCQWdUCkVrZHlaV0YwWlhJZ1RXRnVZ\r\nMmhsYzNSbGNqRVFNQTRHQTFVRUJ4TUhVMkZzWm05eVpERWFNQmdHQTFVRUNoTVIKUTA5TlQwUlBJ\r\nRU5CSUV4cGJXbDBaV1F4S3pBcEJnTlZCQU1USWtOUFRVOUVUeUJTVTBFZ1EyVnlkR2xtYVdOaApk\r\nR2x2YmlCQmRYUm9iM0pwZEhrd2dnSWlNQTBHQ1NxR1NJYjNEUUVCQVFVQUE0SUNEd0F3Z2dJS0Fv\r\nSUNBUUNSCjZGU1MwZ3BXc2F3TkpOM0Z6MFJuZEprck42TjlJM0FBY2J4VDM4VDZLaEtQUzM4UVZy\r\nMmZjSEszWVgvSlN3OFgKcHozanNBUmg3djhSbDhmMGhqNEsrajVjK1pQbU5IclpGR3ZubkxPRm9J\r\nSjZkcTl4a05mcy9RMzZuR3o2MzdDQwo5QlIrK2I3RXBpOVBmNWwvdGZ4blEzSzlEQURXaWV0ckxO\r\nUHRqNWdjRkt0KzVlTnUvTmlvNUpJazJrTnJZcmhWCi9lckJ2R3kyaS9NT2pacmttMnhwbWZoNFNE\r\nQkYxYTNoRFR4RllQd3lsbEVudkdmRHlpNjJhK3BHeDhjZ29MRWYKWmQ1SUNMcWtUcW55ZzBZM2hP\r\ndm96SUZJUTJkT2NpcWJYTDFNR3lpS1hDSjd0S3VZMmU3Z1VZUERDVVpPYlQ2WgorcFVYMm53elYw\r\nRThqVkh0QzdaY3J5eGpHdDlYeUQrODZWM0VtNjlGbWVLaldpUzB1cWxXUGM5dnF2OUpXTDd3CnFQ\r\nLzB1SzNwTi91NnVQUUxPdm5vUTBJZWlkaUV5eFB4MmJ2aGlXQzRqQ2hXckJRZG5Bcm5jZXZQRHQw\r\nOXFaYWgKU0wwODk2KzFEU0pNd0JHQjdGWTc5dE9pNGx1M3NnUWlVcFdBazJub2preGw4WkVETFhC\r\nMEF1cUxaeFVwYVZJQwp1OWZmVUdwVlJyK2dveWhoZjNEUXc2S3FMQ0dxUjg0b25BWkZkcitDR0Nl\r\nMDFhNjB5MURtYS9STWhuRXc2YWJmCkZvYmcyUDlBM2Z2UVFvaC9vek02TGx3ZVFSR0JZODRZY1dz\r\ncjdLYUt0ekZjT21wSDRNTjVXZFlnR3EveWFwaXEKY3J4WFN0SkxuYnNRL0xCTVFlWHRIVDFlS0oy\r\nY3pMK3pVZHFuUitXRVV3SURBUUFCbzBJd1FEQWRCZ05WSFE0RQpGZ1FVdTY5K0FqMzZwdkU4aEk2\r\ndDdqaVk3Tmt5TXRRd0RnWURWUjBQQVFIL0JBUURBZ0VHTUE4R0ExVWRFd0VCCi93UUZNQU1CQWY4\r\nd0RRWUpLb1pJaHZjTkFRRU1CUUFEZ2dJQkFBcngxVWFFdDY1UnUyeXlUVUVVQUpOTW5NdmwKd0ZU\r\nUG9DV09Bdm45c0tJTjlTQ1lQQk10ckZhaXNOWitFWkxwTHJxZUxwcHlzYjBaUkd4aE5hS2F0QllT\r\nYVZxTQo0ZGMrcEJyb0x3UDBybUVkRUJzcXBJdDZ4ZjRGcHVIQTFzaitucTZQSzdvOW1malljd2xZ\r\nUm02bW5QVFhKOU9WCjJqZURjaHpUYytDaVI1a0RPRjNWU1hrQUtSekg3SnNnSEFja2FWZDRzam44\r\nT29TZ3RaeDhqYjh1azJJbnR6bmEKRnhpdXZUd0phUCtFbXp6VjFnc0Q0MWVlRlBmUjYwL0l2WWNq\r\ndDdaSlEzbUZYTHJya2d1aHh1aG9xRXdXc1JxWgpDdWhUTEpLN29Ra1lkUXhscUh2TEk3Y2F3aWlG\r\nd3h2LzBDdGk3NlI3Q1pHWVo0d1VBYzFvQm1waklYVURnSWlLCmJvSEdoZktwcEMzbjlLVWtFRWVE\r\neXMzMGpYbFlzUWFiNXhvcTJaMEIxNVI5N1FOS3l2RGI2S2tCUHZWV21ja2UKamtrOXUrVUp1ZUJQ\r\nU1pJOUZvSkF6TXhaeHVZNjdSSXVhVHhzbGJIOXFoMTdmNGErSGc0eVJ2djdFNDkxZjB5TApTMFpq\r\nL2dBMFFIREJ3N21oM2FadzRnU3pRYnpwZ0pIcVpKeDY0U0lEcVp4dWJ3NWxUMnlIaDE3emJxRDVk\r\nYVdiClFPaFRzaWVkU3JuQWR5R04vNGZ5M3J5TTd4ZmZ0MGtMMGZKdU1Bc2FEazUyN1JIODllbFdz\r\nbjIveDIwS2s0eWwKME1DMkhiNDZUcFNpMTI1c0M4S0tmUG9nODhUazVjME5xTXVSa3JGOGhleTFG\r\nR2xtRG9MbnpjN0lMYVpSZnlIQgpOVk9GQmtwZG42MjdHMTkw")),
            Encoding.ASCII.GetString(Convert.FromBase64String(
                "TUlJRjNqQ0NBOGFnQXdJQkFnSVFBZjF0TVB5anlsR29HN3hrRGpVRExUQU5CZ2txaGtpRzl3MEJB\r\nUXdGQURDQmlERUxNQWtHQTFVRQpCaE1DVlZNeEV6QVJCZ05WQkFnVENrNWxkeUJLWlhKelpYa3hG\r\nREFTQmdOVkJBY1RDMHBsY25ObGVTQkRhWFI1TVI0d0hBWURWUVFLCkV4VlVhR1VnVlZORlVsUlNW\r\nVk5VSUU1bGRIZHZjbXN4TGpBc0JnTlZCQU1USlZWVFJWSlVjblZ6ZENCU1UwRWdRMlZ5ZEdsbWFX\r\nTmgKZEdsdmJpQkJkWFJvYjNKcGRIa3dIaGNOTVRBd01qQXhNREF3TURBd1doY05Nemd3TVRFNE1q\r\nTTFPVFU1V2pDQmlERUxNQWtHQTFVRQpCaE1DVlZNeEV6QVJCZ05WQkFnVENrNWxkeUJLWlhKelpY\r\na3hGREFTQmdOVkJBY1RDMHBsY25ObGVTQkRhWFI1TVI0d0hBWURWUVFLCkV4VlVhR1VnVlZORlVs\r\nUlNWVk5VSUU1bGRIZHZjbXN4TGpBc0JnTlZCQU1USlZWVFJWSlVjblZ6ZENCU1UwRWdRMlZ5ZEds\r\nbWFXTmgKZEdsdmJpQkJkWFJvYjNKcGRIa3dnZ0lpTUEwR0NTcUdTSWIzRFFFQkFRVUFBNElDRHdB\r\nd2dnSUtBb0lDQVFDQUVtVVhOZzdEMndpegowS3hYRFhidHpTZlRUSzFRZzJIaXFpQk5DUzFrQ2R6\r\nT2laL01QYW5zOXMvQjNQSFRzZFo3TnlnUkswZmFPY2E4T2htMFg2YTlmWjJqClkwSzJkdktwT3l1\r\nUitPSnYwT3dXSUpBSlB1TG9kTWtZdEpIVVltVGJmNk1HOFlnWWFwQWlQTHorRS9DSEZIdjI1QitP\r\nMU9SUnhoRm4KUmdoUnk0WVVWRCs4TS81K2JKei9GcDBZdlZHT05hYW5ac2h5WjlzaFpySFVtM2dE\r\nd0ZBNjZNenczTHllVFA2dkJaWTFIMWRhdC8vTworVDIzTExiMlZOM0k1eEk2VGE1TWlyZGNtclMz\r\nSUQzS2Z5STBybjQ3YUdZQlJPY0JUa1pUbXpOZzk1UytVemVRYzBQek1zTlQ3OXVxCi9uUk9hY2Ry\r\nakdDVDNzVEhETi9oTXE3TWt6dFJlSlZuaSs0OVZ2NE0wR2tQR3cvekpTWnJNMjMzYmtmNmMwUGxm\r\nZzZsWnJFcGZES0UKWTFXSnhBM0JrMVF3R1JPczAzMDNwK3RkT213MVhOdEIxeExhcVVrTDM5aUFp\r\nZ21UWW82MVpzOGxpTTJFdUxFL3BEa1AyUUtlNnhKTQpsWHp6YXdXcFhoYUR6TGhuNHVnVG5jeGJn\r\ndE5NcysxYi85N2xjNndqT3kwQXZ6VlZkQWxKMkVsWUduK1NOdVpSa2c3ekpuMGNUUmU4CnlleERK\r\ndEMvUVY5QXFVUkU5Sm5uVjRlZVVCOVhWS2crL1hSakw3RlFaUW5tV0VJdVF4cE10UEFsUjFuNkJC\r\nNlQxQ1pHU2xDQnN0NisKZUxmOFp4WGh5VmVFSGc5ajF1bGl1dFpmVlM3cVhNWW9DQVFsT2JnT0s2\r\nbnlUSmNjQno4TlV2WHQ3eStDRHdJREFRQUJvMEl3UURBZApCZ05WSFE0RUZnUVVVM20vV3FvclNz\r\nOVVnT0hZbThDZDhySURac3N3RGdZRFZSMFBBUUgvQkFRREFnRUdNQThHQTFVZEV3RUIvd1FGCk1B\r\nTUJBZjh3RFFZSktvWklodmNOQVFFTUJRQURnZ0lCQUZ6VWZBM1A5d0Y5UVpsbERIUEZVcC9MK00r\r\nWkJuOGIya01WbjU0Q1ZWZVcKRlBGU1BDZUhsQ2p0SHpvQk42SjIvRk5Rd0lTYnhtdE91b3doVDZL\r\nT1ZXS1I4MmtWMkx5STQ4U3FDLzN2cU9sTFZTb0dJRzFWZUNrWgo3bDh3WEVza0VWWC9KSnB1WGlv\r\ncjdndE5uMy8zQVRpVUZKVkRCd243WUtudUhLc1NqS0NhWHFlWWFsbHRpejhJKzhqUlJhOFlGV1NR\r\nCkVnOXpLQzdGNGlSTy9GanM4UFJGL2lLejZ5K08wdGxGWVFYQmwyK29kbktQaTR3MnI3OE5CYzV4\r\namVhbWJ4OXNwbkZpeGRqUWczSU0KOFdjUmlReWNFMHh5Tk4rODFYSGZxbkhkNGJsc2pEd1NYV1hh\r\ndlZjU3RrTnIvK1hlVFdZUlVjK1pydXdYdHVoeGtZemVTZjdkTlhHaQpGU2VVSE05aDR5YTdiNk5u\r\nSlNGZDV0MGRDeTVvR3p1Q3IreURaNFhVbUZGMHNibVpnSW4vZjNnWlhIbEtZQzZTUUs1TU55b3N5\r\nY2RpCnlBNWQ5elpieXVBbEpRRzAzUm9IbkhjQVA5RGMxZXc5MVBxN1A4eUYxbTkvcVMzZnVRTDM5\r\nWmVhdFRYYXcyZXdoMHFwS0o0amp2OWMKSjJ2aHNFL3pCKzRBTHRSWmg4dFNRWlhxOUVmWDdtUkJW\r\nWHlOV1FLVjNXS2R3cm51V2loMGhLV2J0NURIREFmZjlZazJkRExXS01HdwpzQXZnbkV6REhOYjg0\r\nMm0xUjBhQkw2S0NxOU5qUkhERWpmOHRNN3F0ajN1MWNJaXVQaG5QUUNqWS9NaVF1MTJaSXZWUzVs\r\nakZINGd4ClErNklIZGZHamp4RGFoMm5HTjU5UFJieFl2bktrS2o5"))
        };


        /// <summary>
        /// The list of Target Subject strings, used to determine that a certificate is expected.
        /// </summary>
        private static readonly string[] TargetSubjectList = new[] {
            Encoding.ASCII.GetString(Convert.FromBase64String("TT1QT1NJVElWRSBJREVOVElUWSYyMCZWRVJJRklDQVRJ\r\nT04sTz1XYWxrbWFuIFNvZnR3YXJlIEhvbGRpbmcgQUIsQz1TRQ==")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049UE9TSVRJVkUgSURFTlRJVFkgVkVSSUZJQ0FUSU9O\r\nIENFUlRJRklDQVRJT04gQVVUSE9SSVRZLE89V2Fsa21hbiBTb2Z0d2FyZSBIb2xkaW5nIEFCLEM9U0U=")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049VmVyYWx0IEFCLE89UE9TSVRJVkUgSURFTlRJVFku")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049Q3VzdG9kaWFuIEFCLE89UE9TSVRJVkUgSURFTlRJ\r\nVFku")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049UE9TSVRJVkUgSURFTlRJVFkgVkVSSUZJQ0FUSU9O\r\nIENFUlQgQVVUSE9SSVRZIDIwMTMsTz1XYWxrbWFuIFNvZnR3YXJlIEhvbGRpbmcgQUIsQz1TRQ==")),
            Encoding.ASCII.GetString(Convert.FromBase64String("Q049UE9TSVRJVkUgSURFTlRJVFkgVkVSSUZJQ0FUSU9O\r\nIENFUlQgQVVUSE9SSVRZLE89V2Fsa21hbiBTb2Z0d2FyZSBIb2xkaW5nIEFCLEM9U0U="))
        };

        /// <summary>
        /// The list of Target Issuer Roots as certificates
        /// </summary>
        private static readonly X509Certificate2[] TargetIssuerRootCerts;

        /// <summary>
        /// The error code from the last operation
        /// </summary>
        private static Int32 _lastErrorCode;

        /// <summary>
        /// The return code from the last operation
        /// </summary>
        private static Int32 _lastReturnCode;


        /// <summary>
        /// Initializes the <see cref="AuthentiCodeHelper"/> class.
        /// </summary>
        static AuthentiCodeHelper()
        {
            // Sized from the encoded root list so slot i of the certificate array corresponds to
            // entry i of TargetIssuerRoot; with three encoded entries this allocates three slots.
            TargetIssuerRootCerts = new X509Certificate2[TargetIssuerRoot.Length];
            for (int i = 0; i < TargetIssuerRoot.Length; i++)
            {
                // The field initializer has already decoded each entry once into ASCII text, and
                // that text is decoded again here into the raw bytes given to X509Certificate2.
                // Line breaks inside encoded text are whitespace, which Convert.FromBase64String
                // skips. If any entry fails to decode or parse, the type initializer throws and
                // every later use of this class fails with TypeInitializationException.
                TargetIssuerRootCerts[i] = new X509Certificate2(Convert.FromBase64String(TargetIssuerRoot[i]));
            }
        }

        /// <summary>
        /// Lasts the error code.
        /// </summary>
        /// <returns>the last error code</returns>
        internal static Int32 LastErrorCode()
        {
            // Holds the Win32 error captured by the latest IsTrusted call that ended untrusted; it
            // stays zero after a trusted result and before any call.
            return _lastErrorCode;
        }

        /// <summary>
        /// Lasts the return code.
        /// </summary>
        /// <returns>the last return code</returns>
        internal static Int32 LastReturnCode()
        {
            // Holds the result of the first WinVerifyTrust call in the latest IsTrusted run, not
            // the result of the closing call; it is zero before any call.
            return _lastReturnCode;
        }

        /// <summary>
        /// Determines whether the specified file is trusted.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileHandle">The file handle.</param>
        /// <returns><c>true</c> if the specified path is trusted; otherwise, <c>false</c>.</returns>
        internal static Boolean IsTrusted(String fileName, IntPtr fileHandle)
        {
            // Both codes are cleared first so that a trusted result, or an exception thrown
            // partway through, cannot leave values from an earlier call.
            _lastErrorCode = 0;
            _lastReturnCode = 0;

            // A window handle of -1 tells WinVerifyTrust not to interact with the user, so
            // verification never shows a prompt.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            // The using block disposes the trust data after both WinVerifyTrust calls, including
            // when the method returns from inside the block.
            using (WinTrust.WinTrustData trustData = new WinTrust.WinTrustData(fileName, fileHandle))
            {
                Guid guidVerifyV2 = new System.Guid(WinTrustActionGenericVerifyV2);
                // The first call performs the verification; the same trust data object is reused
                // for the closing call below, so it must not be replaced between the two.
                WinTrust.WinVerifyTrustResult trustResult = WinTrust.WinVerifyTrust(INVALID_HANDLE_VALUE, guidVerifyV2, trustData);
                // Stored before the fallback runs, so LastReturnCode still reports the system
                // verdict even when the fallback later accepts the file.
                _lastReturnCode = (Int32)trustResult;

                // default to the outcome of the library function
                Boolean trusted = (trustResult == WinTrust.WinVerifyTrustResult.Success);

                // unknown authority error? (presumed causes: invalid machine time, custom CA certificate in the chain)
                if (trusted == false && trustResult == WinTrust.WinVerifyTrustResult.CERT_E_CHAINING)
                {
                    // see if the signer is expected based on the subject and issuer
                    try
                    {
                        // The signer certificate is read from the file by name, not through
                        // fileHandle. Any exception here or in the chain work below is swallowed
                        // by the empty catch and leaves trusted false.
                        var certificate = X509Certificate.CreateFromSignedFile(fileName);
                        var subject = certificate.Subject;
                        var issuer = certificate.Issuer;
                        foreach (var targetIssuer in TargetIssuerList)
                        {
                            // The issuer test is a case-insensitive prefix match, so an issuer
                            // with extra trailing components still matches. The trusted == false
                            // term stops further chain building once a root has matched, although
                            // the loops keep iterating.
                            if (!String.IsNullOrEmpty(issuer) && issuer.StartsWith(targetIssuer, StringComparison.OrdinalIgnoreCase) && trusted == false)
                            {
                                // Every expected subject is tried for each matching issuer, so a
                                // chain is built once for each matching issuer and subject pair
                                // until a root matches.
                                foreach (var targetSubject in TargetSubjectList)
                                {
                                    if (!String.IsNullOrEmpty(subject) && subject.StartsWith(targetSubject, StringComparison.OrdinalIgnoreCase) && trusted == false)
                                    {
                                        // A new chain is built for each matching pair rather than
                                        // reused, so the policy set below applies only to that
                                        // attempt.
                                        X509Chain chain = new X509Chain();
                                        // Revocation is checked only for the signing certificate
                                        // itself, not for the intermediates or the root.
                                        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                                        // Online mode lets the chain engine fetch revocation data
                                        // over the network, so this step can be slow or fail
                                        // without connectivity.
                                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                                        // An untrusted root is allowed, so Build can succeed for a
                                        // root missing from the machine store, and an unknown leaf
                                        // revocation status is ignored. The root's identity is
                                        // then checked against the built-in list instead.
                                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreEndRevocationUnknown;
                                        // Build must succeed and yield at least one element, which
                                        // guards the index into ChainElements on the next line.
                                        if (chain.Build(new X509Certificate2(certificate)) && chain.ChainElements != null && chain.ChainElements.Count > 0)
                                        {
                                            // The last chain element is the top of the chain,
                                            // which is the root whenever the chain reached one.
                                            X509Certificate2 rootCertificate = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                                            if (rootCertificate != null)
                                            {
                                                for (int i = 0; i < TargetIssuerRootCerts.Length; i++)
                                                {
                                                    // A root is accepted only when it equals a built-in
                                                    // root and their thumbprints also match ignoring
                                                    // case. X509Certificate.Equals compares issuer and
                                                    // serial number, and the thumbprint adds a
                                                    // comparison of the certificate hash.
                                                    if (TargetIssuerRootCerts[i].Equals(rootCertificate) &&
                                                        StringComparer.OrdinalIgnoreCase.Equals(TargetIssuerRootCerts[i].Thumbprint, rootCertificate.Thumbprint))
                                                    {
                                                        trusted = true;
                                                        // The break leaves only the root loop; the outer
                                                        // loops continue, but their trusted == false guards
                                                        // skip all remaining work.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // catching problems here is currently of no real interest because these we check again if we have a win32 error
                    }
                }

                // if no issuer (or subject) was detected
                if (!trusted)
                {
                    // save the error code for WIN32 problems, while non-success at this point is normal
                    _lastErrorCode = Marshal.GetLastWin32Error();
                }

                // release any allocated handles
                trustData.StateAction = WinTrust.WinTrustDataStateAction.Close;
                // The closing call with StateAction Close releases state kept from the first call.
                // It runs on both the trusted and untrusted paths and after the Win32 error was
                // saved, and its result is ignored.
                WinTrust.WinVerifyTrust(INVALID_HANDLE_VALUE, guidVerifyV2, trustData);

                // return the trusted flag to the caller
                return trusted;
            }
        }

        /// <summary>
        /// Determine whether the child certificate is expected
        /// </summary>
        /// <param name="parentCert">the parent certificate</param>
        /// <param name="childCert">the child certificate</param>
        /// <remarks>
        /// First check to see whether the child certificate is equal to the parent certificate
        /// then ensure that the child and parent subjects and issuers are expected and both chain to an expected root.
        /// </remarks>
        /// <returns>true if expected, false otherwise.</returns>
        internal static bool IsChildCertificateExpected(X509Certificate parentCert, X509Certificate childCert)
        {
            // A null on either side returns false before Equals is called.
            if (parentCert == null || childCert == null)
            {
                return false;
            }

            // the same certificate is expected
            if (parentCert.Equals(childCert))
            {
                // Identical certificates are accepted without any list or chain checks, because
                // equality here means the same issuer and serial number.
                return true;
            }

            // check to see whether subject and issuer are similar to what is expected when subject
            // doesn't match
            var parentSubject = parentCert.Subject;
            // Issuer texts are read here for the prefix tests further down.
            var parentIssuer = parentCert.Issuer;
            var childSubject = childCert.Subject;
            var childIssuer = childCert.Issuer;

            // if some are null, then these aren't the entries we are looking for
            if (String.IsNullOrEmpty(childSubject)  || String.IsNullOrEmpty(parentSubject))
            {
                // Without both subjects no prefix test could pass, so the method stops early.
                return false;
            }

            // at this point we have to iterate since there is no X509Certificate method that compares subject/issuer
            var validChildSubject = false;
            // Each flag turns true once any list entry is a prefix of its value, and all four must
            // be true to reach the chain checks.
            var validParentSubject = false;
            var validChildIssuer = false;
            var validParentIssuer = false;

            // The parent subject is tested only after the child subject matched. For example, if
            // the child matches and the parent matches nothing, validParentSubject stays false and
            // the method returns false below.
            foreach (var targetSubject in TargetSubjectList)
            {
                // A case-insensitive prefix match, as in IsTrusted, so extra trailing components
                // in the subject still match.
                if (childSubject.StartsWith(targetSubject, StringComparison.OrdinalIgnoreCase))
                {
                    validChildSubject = true;
                    foreach (var parentTargetSubject in TargetSubjectList)
                    {
                        if (parentSubject.StartsWith(parentTargetSubject, StringComparison.OrdinalIgnoreCase))
                        {
                            validParentSubject = true;
                        }
                    }
                }
            }

            // wasn't able to determine if it meets the requirements, so bail
            if (!validChildSubject || !validParentSubject)
            {
                // Stops before any issuer work or network access when either subject is
                // unexpected.
                return false;
            }

            // Issuers follow the same nesting as subjects, so the parent issuer is tested only
            // inside a child issuer match.
            foreach (var targetIssuer in TargetIssuerList)
            {
                if (childIssuer.StartsWith(targetIssuer, StringComparison.OrdinalIgnoreCase))
                {
                    validChildIssuer = true;
                    foreach (var parentTargetIssuer in TargetIssuerList)
                    {
                        if (parentIssuer.StartsWith(parentTargetIssuer, StringComparison.OrdinalIgnoreCase))
                        {
                            validParentIssuer = true;
                        }
                    }
                }
            }

            // wasn't able to determine if it meets the requirements, so bail
            if (!validChildSubject || !validParentSubject || !validChildIssuer || !validParentIssuer)
            {
                // The subject flags are already known to be true here, so in practice the two
                // issuer flags decide this check.
                return false;
            }

            // check the parent to ensure we're in the chain of trust
            try
            {
                // Same chain policy as in IsTrusted: leaf-only online revocation, unknown
                // authority allowed, unknown leaf revocation ignored.
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreEndRevocationUnknown;
                // A failed build or an empty chain rejects the pair; the count check also guards
                // the index on the next line.
                if (!chain.Build(new X509Certificate2(parentCert)) || chain.ChainElements == null || chain.ChainElements.Count <= 0)
                {
                    return false;
                }

                // The top element of the parent's chain is the candidate root.
                X509Certificate2 rootCertificate = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                if (rootCertificate == null)
                {
                    return false;
                }

                var validIssuer = false;
                // This loop checks every built-in root without breaking and only records whether
                // any matched.
                for (int i = 0; i < TargetIssuerRootCerts.Length; i++)
                {
                    if (TargetIssuerRootCerts[i].Equals(rootCertificate) &&
                        StringComparer.OrdinalIgnoreCase.Equals(TargetIssuerRootCerts[i].Thumbprint, rootCertificate.Thumbprint))
                    {
                        validIssuer = true;
                    }
                }

                // A parent chain that does not end at a built-in root rejects the pair before the
                // child chain is built.
                if (!validIssuer)
                {
                    return false;
                }
            }
            catch
            {
                // Any exception while building or inspecting the parent chain, such as a
                // revocation lookup failure, rejects the pair.
                return false;
            }

            // check the child to ensure we're in the chain of trust
            try
            {
                // The child chain is built only after the parent has been shown to end at a
                // built-in root.
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreEndRevocationUnknown;
                // Same rejection rules as for the parent: a failed build or an empty chain returns
                // false.
                if (!chain.Build(new X509Certificate2(childCert)) || chain.ChainElements == null || chain.ChainElements.Count <= 0)
                {
                    return false;
                }

                // The top element of the child's chain must also be a built-in root, though not
                // necessarily the same one as the parent's.
                X509Certificate2 rootCertificate = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                if (rootCertificate == null)
                {
                    return false;
                }

                for (int i = 0; i < TargetIssuerRootCerts.Length; i++)
                {
                    if (TargetIssuerRootCerts[i].Equals(rootCertificate) &&
                        StringComparer.OrdinalIgnoreCase.Equals(TargetIssuerRootCerts[i].Thumbprint, rootCertificate.Thumbprint))
                    {
                        // Apart from the equal-certificates case above, this is the only path that
                        // returns true.
                        return true;
                    }
                }

                // The child chain built, but its top element matched no built-in root.
                return false;
            }
            catch
            {
                // Any exception while building or inspecting the child chain rejects the pair.
                return false;
            }
        }

    }
}

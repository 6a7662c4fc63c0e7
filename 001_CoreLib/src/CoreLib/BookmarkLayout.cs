/*
 * Builds a multipart upload for the current target host and posts it to a server, returning a
 * string built from the JSON reply. HideDevice first picks the server address, then searches for a
 * time window whose packet count falls between 10000 and 50000 where the trace allows. It writes
 * that window through ConfigStack.ProcessRegistry into memory, hashes the caller's stream with
 * SHA-256 and encrypts the hash with AES. It then sends session, client, license, version and
 * target fields together with the written data and the caller's stream. If the reply carries a
 * token, ToolbarToken.HideDevice turns it into the result.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Seldevel.Model;
using Seldevel.Licensing;

namespace CoreLib
{
    public class BookmarkLayout : SolutionService
    {
        /// <summary>
        /// Supplies the key code and mode that go into every form; those two fields are read with
        /// null-conditional access.
        /// </summary>
        private readonly ILicense license;
        /// <summary>
        /// Sent unchanged as one of the form's string fields.
        /// </summary>
        private readonly String clientName;

        public BookmarkLayout(ILicense license,
                            String clientName)
        {
            this.license = license;
            this.clientName = clientName;
        }

        /// <summary>
        /// The stream is read twice: it is hashed from its current position to its end, then
        /// rewound to zero and attached whole, so it must be seekable or the Seek call throws.
        /// </summary>
        public async Task<String> HideDevice(Stream stream, ConfigStack currentData)
        {
            // Default server address, replaced by the TreeNodeCollection setting only when
            // BackdoorEnabled is set and that key is present.
            var serverURI = StreamEventArgs.HideDevice(76414);

            if (TreeNodeCollection.BackdoorEnabled)
            {
                if (TreeNodeCollection.HideDevice[StreamEventArgs.HideDevice(76475)] != null)
                {
                    serverURI = TreeNodeCollection.HideDevice.Value<String>(StreamEventArgs.HideDevice(76475));
                }
            }

            // The window starts as the report's focus range and is then widened or narrowed by the
            // loop below.
            DateTime dtFocusLeft = currentData.WorkingSetSource.FocusLeftTime;  // initially the full report focus values
            DateTime dtFocusRight = currentData.WorkingSetSource.FocusRightTime;

            // testStat covers the whole trace from oldest to most recent, while realStat covers
            // only the focus range; each query passes one host ID, so entry 0 is that host.
            IRouteHostStat testStat = currentData.AllocateBuilder(new[] { currentData.TargetHost.HostID },
                      currentData.WorkingSetSource.OldestTrace, currentData.WorkingSetSource.MostRecentTrace).Stats[0];

            IRouteHostStat realStat = currentData.AllocateBuilder(new[] { currentData.TargetHost.HostID },
                      currentData.WorkingSetSource.FocusLeftTime, currentData.WorkingSetSource.FocusRightTime).Stats[0];

            // The starting count is the focus range's total packets.
            int pktCount = realStat.StatDefs.TotalPacketCount[realStat, 0];
            // Example: if the whole trace holds 8000 packets, pktCount becomes 10000 and the
            // window becomes the full trace, so the loop test below is false and the loop is
            // skipped.
            if (testStat.StatDefs.TotalPacketCount[testStat, 0] <= 10000)
            {
                // The whole report is small enough- let's allow a bigger upload:
                pktCount = 10000;
                dtFocusLeft = currentData.WorkingSetSource.OldestTrace;
                dtFocusRight = currentData.WorkingSetSource.MostRecentTrace;
            }

            // Each pass moves the window, then queries the packet count again for the new edges;
            // it also stops early once PluginConverter.HideDevice holds for both edges against the
            // trace limits.
            while (pktCount < 10000 || pktCount > 50000)
            {
                if (pktCount < 10000)
                {
                    // With too few packets, each edge is moved by the current span, or clamped to
                    // the trace limit when the check against that limit fails.
                    if (LineLoader.HideDevice(dtFocusLeft, currentData.WorkingSetSource.OldestTrace))
                    {
                        dtFocusLeft = PartitionStream.HideDevice(dtFocusLeft, new TimeSpan(dtFocusRight.Ticks - dtFocusLeft.Ticks));
                    }
                    else
                        dtFocusLeft = currentData.WorkingSetSource.OldestTrace;

                    if (DiskInfo.HideDevice(dtFocusRight, currentData.WorkingSetSource.MostRecentTrace))
                    {
                        // The span here is measured after the left edge has already moved, so the
                        // right edge uses the updated width.
                        dtFocusRight = OutlineSite.HideDevice(dtFocusRight, new TimeSpan(dtFocusRight.Ticks - dtFocusLeft.Ticks));
                    }
                    else
                        dtFocusRight = currentData.WorkingSetSource.MostRecentTrace;
                }
                else if (pktCount > 50000)
                {
                    // With too many packets, only the left edge moves, by a quarter of the
                    // interval from ImageSet.HideDevice, and the right edge stays put.
                    DateTime saveLeft = dtFocusLeft;
                    TimeSpan interval = ImageSet.HideDevice(dtFocusRight, dtFocusLeft);
                    dtFocusLeft = OutlineSite.HideDevice(saveLeft, new TimeSpan(interval.Ticks / 4));
                }

                var capStat = currentData.AllocateBuilder(new[] { currentData.TargetHost.HostID },
                        dtFocusLeft,
                        dtFocusRight).Stats[0];
                pktCount = capStat.GetValue<Int32>(capStat.StatDefs.TotalPacketCount, 0);

                if (PluginConverter.HideDevice(dtFocusRight, currentData.WorkingSetSource.MostRecentTrace) && PluginConverter.HideDevice(dtFocusLeft, currentData.WorkingSetSource.OldestTrace))
                    break;
            }

            // Receives the written data for the chosen window; the final packet count is passed
            // along with the edges.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            await currentData.ProcessRegistry(ms,
                                            pktCount,
                                            dtFocusLeft,
                                            dtFocusRight);

            var raw = ms.ToArray();

            // ComputeHash reads the caller's stream to its end, which is why the stream is rewound
            // before it is attached.
            var sha = SHA256.Create().ComputeHash(stream);

            using (Aes aesAlg = Aes.Create())
            {
                // Array.Resize makes the IV exactly 16 bytes, truncating longer text or
                // zero-padding shorter text; the key is 16 bytes derived with Rfc2898DeriveBytes,
                // giving AES-128 in CBC mode.
                var IV = Encoding.UTF8.GetBytes(StreamEventArgs.HideDevice(76494));
                Array.Resize(ref IV, 16);
                var KEY = new Rfc2898DeriveBytes(StreamEventArgs.HideDevice(76559),
                                                Encoding.UTF8.GetBytes(StreamEventArgs.HideDevice(76494)))
                                                .GetBytes(16);
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                var encryptor = aesAlg.CreateEncryptor(KEY, IV);

                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(sha, 0, sha.Length);
                        // Closing the CryptoStream writes the final padded block; a 32-byte hash
                        // with PKCS7 padding becomes 48 bytes of ciphertext.
                        csEncrypt.Close();
                    }
                    // The hash is replaced by its ciphertext, which is what goes into the form as
                    // Base64.
                    sha = msEncrypt.ToArray();
                }
            }

            using (HttpClient httpClient = new HttpClient())
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent(currentData.SessionID), StreamEventArgs.HideDevice(25096));
                form.Add(new StringContent(this.clientName), StreamEventArgs.HideDevice(76624));
                form.Add(new StringContent(Convert.ToBase64String(sha)), StreamEventArgs.HideDevice(76643));
                // With no license, the key code and mode fields are sent as empty strings.
                form.Add(new StringContent(this.license?.LicenseKeyCode ?? ""), StreamEventArgs.HideDevice(76650));
                form.Add(new StringContent(this.license?.EffectiveMode.ToString() ?? ""), StreamEventArgs.HideDevice(42942));
                form.Add(new StringContent(EmulatorSite.HideDevice.Version.ToString()), StreamEventArgs.HideDevice(76665));

                var targImg = currentData.TargetHost.PreferredName;
                // In pro mode, and when the setting asks for it, the target description is
                // formatted from the preferred name and the SortStream result.
                if (currentData.GeneralSettings.IncludeSettingsNameInTargetDesc
                    && this.license.IsProMode())
                {
                    var targ = currentData.TargetHost.PreferredName;
                    var vaa = await currentData.SortStream();
                    targImg = String.Format(StreamEventArgs.HideDevice(1711), targ, vaa);
                }

                // A fixed fallback text is used when the description is null.
                form.Add(new StringContent(targImg ?? StreamEventArgs.HideDevice(76680)), StreamEventArgs.HideDevice(76705));

                // The two file parts share the same disposition type and field name and differ
                // only by file name.
                var dataContent = new ByteArrayContent(raw);
                dataContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(StreamEventArgs.HideDevice(76718));
                dataContent.Headers.ContentDisposition.Name = StreamEventArgs.HideDevice(76737);
                dataContent.Headers.ContentDisposition.FileName = StreamEventArgs.HideDevice(76748);
                form.Add(dataContent);

                // The stream is rewound because hashing left it at its end.
                stream.Seek(0, SeekOrigin.Begin);
                var streamContent = new StreamContent(stream);
                streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(StreamEventArgs.HideDevice(76718));
                streamContent.Headers.ContentDisposition.Name = StreamEventArgs.HideDevice(76737);
                streamContent.Headers.ContentDisposition.FileName = StreamEventArgs.HideDevice(76785);
                form.Add(streamContent);

                var response = await httpClient.PostAsync(BitmapSettings.HideDevice(serverURI, StreamEventArgs.HideDevice(76814)), form);
                // A status code outside the 2xx range throws HttpRequestException, so no reply is
                // parsed.
                response.EnsureSuccessStatusCode();
                httpClient.Dispose();

                var sr = await response.Content.ReadAsStringAsync();
                // JObject.Parse throws if the body is not a JSON object.
                var xmlRes = JObject.Parse(sr);
                var token = xmlRes.GetValue(StreamEventArgs.HideDevice(76849));
                if (token != null)
                {
                    return ToolbarToken.HideDevice(serverURI, token);
                }

                // Returned when the reply has no token field.
                return ReferenceService.keywordsInitialized;
            }
        }

    }
}

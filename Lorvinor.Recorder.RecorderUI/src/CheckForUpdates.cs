/*
 * Checks a web feed for a newer release of the running program. LookForUpdates builds a list of
 * feed addresses and passes each in turn to LookForUpdatesFromUri until one of them yields a
 * result. The list holds either one custom address from the current user's registry, or a
 * language-specific default followed by a generic one. LookForUpdatesFromUri downloads the feed,
 * turns every item with both a download link and a version into an UpdateInfo, and returns the
 * highest version above the installed one. Every failure is either swallowed or logged, so callers
 * only ever get an UpdateInfo or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Windows;
using System.Xml;
using log4net;
using Microsoft.Win32;

namespace Lorvinor.Recorder.RecorderUI
{
    /// <summary>
    /// One release offered by the feed; only items that have both Url and Version set are kept.
    /// </summary>
    public class UpdateInfo
    {
        public string Url { get; set; }
        public string ReleaseNotesUrl { get; set; }
        public string Content { get; set; }
        public long Size { get; set; }
        public Version Version { get; set; }
    }

    static class CheckForUpdates
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(CheckForUpdates));

        public static UpdateInfo LookForUpdates()
        {
            try
            { 
                // The assembly version is both the baseline for comparison and part of the user
                // agent string.
                var installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                var uris = new List<string>();
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IT GmbH\Recorder\1.0");
                if (key != null)
                {
                    var customUri = (string)key.GetValue("UpdateInfoUri");
                    if (customUri != null)
                    {
                        uris.Add(customUri);
                    }
                }
                // A registry value replaces both default addresses rather than adding to them.
                // With a German UI language, the first default is updateinfo-de.xml and the second
                // is the generic updateinfo.xml.
                if (uris.Count == 0)
                {
                    var baseUri = "https://www.recorder-updates.example/fileadmin/updateinfo/Recorder10/";
                    uris.Add($"{baseUri}updateinfo-{lang.ToLowerInvariant()}.xml");
                    uris.Add($"{baseUri}updateinfo.xml");
                }
                foreach (var uri in uris)
                {
                    try
                    {
                        // A null result or an exception from one address moves on to the next, so
                        // a missing language file falls back to the generic one.
                        var updateInfo = LookForUpdatesFromUri(installedVersion, uri);

                        if (updateInfo != null)
                        {
                            return updateInfo;
                        }
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                _log.WarnFormat("LookForUpdates failed: {0}", e.GetBaseException().Message);
                return null;
            }
        }

        private static UpdateInfo LookForUpdatesFromUri(Version installedVersion, string uri)
        {
            WebRequest request = WebRequest.Create(uri);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.Proxy = WebRequest.GetSystemWebProxy();
                httpRequest.UserAgent = "Recorder" + installedVersion.ToString();
            }
            // NoCacheNoStore forces a fresh download, so a cached copy cannot hide a new release.
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

            using (WebResponse response = request.GetResponse())
            {
                var resp = response as HttpWebResponse;
                // For a non-HTTP response, for example from a file address, resp is null and the
                // status check is skipped.
                if (resp != null && resp.StatusCode != HttpStatusCode.OK)
                {
                    _log.InfoFormat("Update info request({0}) failed: {1}", uri, resp.StatusCode);
                    return null;
                }

                _log.InfoFormat("Update info request({0}) succeeded", uri);

                SyndicationFeed feed;
                using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                {
                    feed = SyndicationFeed.Load(reader);
                }

                var list = new List<UpdateInfo>();
                foreach (var item in feed.Items)
                {
                    var info = new UpdateInfo();

                    var content = item.Content as TextSyndicationContent;
                    if (content != null)
                    {
                        info.Content = content.Text;
                    }

                    foreach (var link in item.Links)
                    {
                        // An item may have several links; the last matching enclosure sets Url and
                        // Size, and the last related link sets ReleaseNotesUrl.
                        if (String.Equals(link.RelationshipType, "enclosure", StringComparison.Ordinal))
                        {
                            info.Url = link.Uri.AbsoluteUri;
                            info.Size = link.Length;
                        }
                        if (String.Equals(link.RelationshipType, "related", StringComparison.Ordinal))
                        {
                            info.ReleaseNotesUrl = link.Uri.AbsoluteUri;
                        }
                    }

                    foreach (var ext in item.ElementExtensions)
                    {
                        if (String.Equals(ext.OuterNamespace, "http://appsyndication.org/2006/appsyn", StringComparison.Ordinal)
                            && String.Equals(ext.OuterName, "version", StringComparison.Ordinal))
                        {
                            // Version text that Version cannot parse throws, which abandons this
                            // whole feed and lets the caller try the next address.
                            info.Version = new Version(ext.GetObject<string>());
                        }
                    }
                    if (info.Url != null && info.Version != null)
                    {
                        list.Add(info);
                    }
                }

                return list.Where(u => u.Version > installedVersion).OrderByDescending(u => u.Version).FirstOrDefault();
            }
        }
    }
}

/*
 * Keeps one ViewInfoCache per combination of document Id, width, zoom, font flags and typeface
 * settings, handed out through the single Instance so sheets with identical settings share
 * measurements. Init creates the cache on first request and registers the sheet; Release
 * unregisters it and, once no sheet remains, disposes the cache and drops it. Both run under
 * initLock.
 */
using System;
using System.Collections.Concurrent;
using Keza.Model;
using Newtonsoft.Json;
using SkiaSharp;
using Keza.Type;
using WelreLio.Sys.Logging;

namespace Keza.View
{
    public class ViewInfoCacheManager
    {
        private static readonly ViewInfoCacheManager instance = new ViewInfoCacheManager();
        public static ViewInfoCacheManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Keyed by the strings GetKey builds.
        /// </summary>
        private ConcurrentDictionary<string, ViewInfoCache> viCaches = new ConcurrentDictionary<string, ViewInfoCache>();
        private object initLock = new object();

        private ViewInfoCacheManager() { }

        public void Release(KezaSheet kezaSheet, ViewInfoCache viewInfoCache)
        {
            // Under Init's lock, so a cache can't be disposed just after Init handed it to a sheet.
            lock (initLock)
            {
                var key = GetKey(viewInfoCache);
                // Releasing a cache whose key is not stored throws.
                if (!viCaches.ContainsKey(key)) throw new Exception("No cache exists");

                viCaches[key].Release(kezaSheet);
                if(!viCaches[key].IsInUse)
                {
                    viCaches[key].Dispose();
                    viCaches.TryRemove(key, out _);
                }
            }
        }

        public ViewInfoCache Init(
            KezaSheet kezaSheet,
            Document document,
            int width,
            int zoomLevel,
            bool useFixedWidthFont,
            bool hideSystemText,
            ViewTypefaceInfo viewTypefaceInfo)
        {
            lock (initLock)
            {
                var key = GetKey(document, width, zoomLevel, useFixedWidthFont, hideSystemText, viewTypefaceInfo);

                if (!viCaches.ContainsKey(key))
                {
                    viCaches[key] = new ViewInfoCache(document, width, zoomLevel, useFixedWidthFont, hideSystemText, viewTypefaceInfo);
                }

                viCaches[key].Init(kezaSheet);
                return viCaches[key];
            }
        }

        private string GetKey(
            Document document,
            int width,
            int zoomLevel,
            bool useFixedWidthFont,
            bool hideSystemText,
            ViewTypefaceInfo viewTypefaceInfo)
        {
            // The typeface part is its JSON form, including the private dictionaries marked
            // JsonProperty, so equal settings held in different objects give the same key, for
            // example id:800:100:False:True:{...}.
            return document.Id + ":" +
                   width + ":" + 
                   zoomLevel + ":" +
                   useFixedWidthFont + ":" +
                   hideSystemText + ":" +
                   JsonConvert.SerializeObject(viewTypefaceInfo);
        }

        /// <summary>
        /// Rebuilds the key from the cache's own fields, giving the key Init used only while the
        /// typeface settings are unchanged.
        /// </summary>
        private string GetKey(ViewInfoCache viewInfoCache)
        {
            return GetKey(viewInfoCache.Document, 
                          viewInfoCache.Width, 
                          viewInfoCache.ZoomLevel, 
                          viewInfoCache.UseFixedWidthFont,
                          viewInfoCache.HideSystemText,
                          viewInfoCache.ViewTypefaceInfo);
        }
    }
}

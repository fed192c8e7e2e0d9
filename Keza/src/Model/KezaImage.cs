using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SkiaSharp;
using WelreLio.Sys.Logging;
using Svg.Skia;
using System.Reflection;
using System.Threading;

namespace Keza.Model
{
	public class KezaImageManager
	{
		static readonly ILogger logger = LogManager.GetLogger ("Keza.Model.KezaImageManager");
		public static readonly KezaImageManager Instance = new KezaImageManager ();

		/// <summary>
		/// Keyed by the address exactly as passed in, prefix and fragment included, and guarded by
		/// cacheLock, which the disposal loop also takes.
		/// </summary>
		Dictionary<string, KezaImage> imageCache = new Dictionary<string, KezaImage>();
		object cacheLock = new object ();
		private KezaImageManager ()
		{
			StartDisposalThread ();
		}

		void StartDisposalThread  ()
		{
			// The loop runs for the life of the process; an exception ends it after logging, and
			// nothing starts it again.
			Task.Run (() => {
				try {
					while (true) {
						lock (cacheLock) {
							var toRemove = new List<string> ();
							foreach (var kv in imageCache) {
								// Keys are collected first and removed after the enumeration,
								// because removing from a Dictionary while enumerating it throws.
								if (!kv.Value.IsInUse) {
									kv.Value.Dispose ();
									toRemove.Add (kv.Key);
								}
							}
							foreach (var key in toRemove) {
								imageCache.Remove (key);
							}
						}

						// The sleep is outside the lock, so GetImageForAddress is not held up for
						// the whole second.
						Thread.Sleep (1000);
					}
				} catch (Exception ex) {
					logger.Error (LogMessage.Create (string.Format ("Exception in KezaImageManager.StartDisposalThread: {0}", ex)));
				}
			});
		}

		/// <summary>
		/// basePath is used only when a new image is created; a cached image keeps the base path it
		/// was first created with.
		/// </summary>
		public KezaImage GetImageForAddress (string imageAddress, string basePath)
		{
			lock (cacheLock) {
				if (imageCache.ContainsKey (imageAddress)) {
					var cachedImage = imageCache [imageAddress];
					cachedImage.IncrementUseCount ();
					return cachedImage;
				}

				var image = new KezaImage (imageAddress, basePath);
				image.IncrementUseCount ();
				imageCache [imageAddress] = image;
				return image;
			}
		}
	}

	public class KezaImage: IDisposable
	{
		public string ImageAddress { get; private set; }
		private SKBitmap bitmap = null;
		private SKSvg svg = null;
		bool isLoading = false;
		int useCount = 0;
		string basePath = null;
		Action OnLoadComplete = null;

		const float GoldenRatio = 1.618034f;

		public KezaImage (string imageAddress, string basePath)
		{
			this.basePath = basePath;
            if (imageAddress.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
                imageAddress = imageAddress.Substring(7);

			// For "pic.png#width=50p" the parameters are [("width","50p")], ImageAddress becomes
			// "pic.png" and maxSizeRelativeToWidth becomes 0.5; a width without a trailing "p" is
			// ignored.
			var paramStart = imageAddress.IndexOf ('#');
			if (paramStart != -1) {
				var parameters = GetImageUrlFragmentParameters (imageAddress);
				imageAddress = imageAddress.Substring (0, paramStart);
				foreach (var kv in parameters) {
					if (kv.Key == "width" && kv.Value.EndsWith ("p", StringComparison.OrdinalIgnoreCase)) {
						int percent;
						if (Int32.TryParse (kv.Value.Substring (0, kv.Value.Length - 1), out percent)) {
							maxSizeRelativeToWidth = (float)percent / 100f;
						}
					}
				}
			}
			// The cache key passed to the manager keeps the prefix and fragment, while
			// ImageAddress does not.
			ImageAddress = imageAddress;
		}

		/// <summary>
		/// Everything after '#' is lowercased and split on '$', and each statement must split on
		/// '=' into exactly two parts to be kept, so "#size=300x400$align=left" yields
		/// ("size","300x400") and ("align","left").
		/// </summary>
		public static List<KeyValuePair<string, string>> GetImageUrlFragmentParameters (string url) // e.g., #size=300x400$align=left
		{
			var parameters = new List<KeyValuePair<string, string>> ();
			var posParams = url.IndexOf ('#');
			if (posParams != -1) {
				var parameterString = url.Substring(posParams + 1).ToLower();
				var statements = parameterString.Split (new char[]{ '$' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var statement in statements) {
					var parts = statement.Split (new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 2) {
						var kv = new KeyValuePair<string, string> (parts [0], parts [1]);
						parameters.Add (kv);
					}
				}
			}

			return parameters;
		}

		/// <summary>
		/// The placeholder counts as loaded, so layout can go ahead with its dimensions after a
		/// failed download.
		/// </summary>
		public bool IsLoaded { 
			get {
				return bitmap != null || svg != null || IsShowingPlaceholder;
			} 
		}

		public bool IsShowingPlaceholder { get; private set; }
		/// <summary>
		/// Before anything is loaded, this is decided by the ".svg" extension alone.
		/// </summary>
		public bool IsSvg {
			get {
				return svg != null || ImageAddress.EndsWith (".svg", StringComparison.OrdinalIgnoreCase) || IsShowingPlaceholder;
			}
		}

		public bool NeedsToBeLoaded {
			get {
				return !IsLoaded && !isLoading;
			}
		}

		/// <summary>
		/// Gives 0 until loaded; the SVG sizes come from the picture's cull rectangle.
		/// </summary>
		public float ImageWidth {
			get {
				if (!IsLoaded)
					return 0;
				else if (IsShowingPlaceholder) {
					return PlaceholderSvg.Picture.CullRect.Width;
				} else if (bitmap != null) {
					return bitmap.Width;
				} else {
					return svg.Picture.CullRect.Width;
				}
			}
		}

		public float MaxSizeRelativeToWidth {
			get{ return maxSizeRelativeToWidth; }
		}

		/// <summary>
		/// Fraction of the computed height to use; it stays 1 unless a "width=NNp" fragment sets
		/// it.
		/// </summary>
		float maxSizeRelativeToWidth = 1f;

		public float ImageHeight {
			get {
				if (!IsLoaded)
					return 0;
				else if (IsShowingPlaceholder) {
					return PlaceholderSvg.Picture.CullRect.Height;
				} else if (bitmap != null) {
					return bitmap.Height;
				} else {
					return svg.Picture.CullRect.Height;
				}
			}
		}

		public SKSvg GetSvg()
		{
			if (!IsSvg)
				throw new Exception ("Not an SVG");
			if (IsShowingPlaceholder) {
				return PlaceholderSvg;
			} 
			return svg;
		}

		/// <summary>
		/// Loaded once from the embedded resource and shared by every image. The field is set only
		/// once loaded, so another thread never sees it half-loaded; if loading throws, it stays null
		/// so the next access retries.
		/// </summary>
		static SKSvg placeholderSvg = null;
		static SKSvg PlaceholderSvg {
			get {
				if (placeholderSvg != null)
					return placeholderSvg;
				using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream ("KezaCore.Images.missing.svg")) {
					var loadedSvg = new SKSvg ();
					loadedSvg.Load (stream);
					placeholderSvg = loadedSvg;
				}
				return placeholderSvg;
			}
		}

		/// <summary>
		/// Returns null if no bitmap has been decoded; the width and height are rounded to whole
		/// pixels.
		/// </summary>
		public SKBitmap GetScaledBitmap (float width, float height)
		{
			if (IsSvg)
				throw new Exception ("No need for scaled bitmap of an SVG");
			SKBitmap scaledBitmap = null;
			var intWidth = (int)Math.Round (width);
			var intHeight = (int)Math.Round (height);
			if (bitmap != null)
				scaledBitmap = bitmap.Resize (new SKImageInfo (intWidth, intHeight), SKFilterQuality.Medium);

			return scaledBitmap;
		}

		/// <summary>
		/// The last load started; a caller that must have the image waits on it, whoever started
		/// the load. A local file that doesn't exist yet ends the task at once.
		/// </summary>
		internal Task LoadTask { get; private set; } = Task.CompletedTask;

		internal Task LoadAsync (Action onLoadComplete)
		{
			return LoadTask = LoadImageAsync (onLoadComplete);
		}

		/// <summary>
		/// The download is first copied into a MemoryStream and rewound, so the decoder gets the
		/// complete data from position zero.
		/// </summary>
		async Task LoadImageAsync (Action onLoadComplete)
		{
			isLoading = true;
			OnLoadComplete = onLoadComplete;
			if (KezaUtilities.IsUrl (ImageAddress)) {
				try {
					using (var stream = await KezaUtilities.httpClient.GetStreamAsync (ImageAddress)) {
						using (var memStream = new MemoryStream()) {
							await stream.CopyToAsync (memStream);
							memStream.Seek (0, SeekOrigin.Begin);
							if (ImageAddress.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) {
								svg = new SKSvg ();
								try {
									svg.Load (memStream);
								} catch {
									// svg is cleared before rethrowing, so a half-loaded SVG is
									// not treated as loaded and the outer catch shows the
									// placeholder.
									svg = null;
									throw;
								}
							} else {
								bitmap = SKBitmap.Decode (memStream);
							}
						}
					}
				} catch (Exception ex) {
					logger.Error (LogMessage.Create (string.Format ("Exception loading image {0}: {1}", ImageAddress, ex)));
					LoadMissingImagePlaceholder ();
					return;
				}
			} else {
				// For a local file that is not present yet, isLoading stays true and the task
				// completes without the callback; calling AttemptToFinishLoadingLocalImage later
				// picks the load up again.
				AttemptToFinishLoadingLocalImage ();
				return;
			}
			isLoading = false;
			OnLoadComplete?.Invoke ();
		}
		public void AttemptToFinishLoadingLocalImage(int recursionCount = 0)
		{
			// Only a load that is still pending can be finished here, so repeated calls after
			// completion do nothing.
			if (!isLoading)
				return;
			var adr = ImageAddress.Replace ('\\', '/');
			// A path is tried as given first, and only then relative to basePath.
			if (!File.Exists (adr))
				adr = Path.Combine (basePath, adr);
			if (File.Exists (adr)) {
				try {
					using (Stream stream = new FileStream (adr, FileMode.Open, FileAccess.Read)) {
						if (ImageAddress.EndsWith (".svg", StringComparison.OrdinalIgnoreCase)) {
							svg = new SKSvg ();
							try {
								svg.Load (stream);
							} catch {
								svg = null;
								throw;
							}
						} else {
							bitmap = SKBitmap.Decode (stream);
						}
					}
				} catch (IOException ex) {
					// An IOException is retried after 200 ms with recursionCount 1 and then 2,
					// which makes three attempts in all; after the third it is logged and the load
					// is ended.
					if (recursionCount < 2) {
						logger.Warn (LogMessage.Create ("Retrying loading image " + adr));
						Task.Delay (200).ContinueWith (t => {
							AttemptToFinishLoadingLocalImage (recursionCount + 1);
						});
						return;
					} else {
						logger.Error (LogMessage.Create (string.Format ("Retried {0} times. Exception loading image {1}: {2}", recursionCount, adr, ex)));
					}
				} catch (Exception ex) {
					logger.Error (LogMessage.Create (string.Format ("Exception loading image {0}: {1}", ImageAddress, ex)));
				}

				// Reached after any decoding error as well, leaving neither bitmap nor svg set, so
				// NeedsToBeLoaded becomes true again.
				isLoading = false;
				OnLoadComplete?.Invoke ();
			} else {
				logger.Info (LogMessage.Create ("Image not available yet at " + ImageAddress));
			}
		}

		void LoadMissingImagePlaceholder ()
		{
			// IsSvg and IsLoaded both become true, and every size and SVG request is then served
			// from the shared placeholder.
			IsShowingPlaceholder = true;
			OnLoadComplete?.Invoke ();
		}

		public void IncrementUseCount ()
		{
			useCount++;
		}

		public void Release ()
		{
			useCount--;
		}

		public bool IsInUse {
			get {
				return useCount > 0;
			}
		}

		static readonly ILogger logger = LogManager.GetLogger ("Keza.Model.KezaImage");

		/// <summary>
		/// Throws while the use count is above zero; the SVG reference is only dropped, whereas the
		/// bitmap is disposed.
		/// </summary>
		public void Dispose ()
		{
			if (useCount > 0)
				throw new Exception ("KezaImage is still in use " + ImageAddress);
			if (bitmap != null) {
				bitmap.Dispose ();
				bitmap = null;
				logger.Debug (LogMessage.Create ("Disposed bitmap " + ImageAddress));
			}
			if (svg != null) {
				svg = null;
			}
		}

		internal int GetHeightToFitInside (float availableWidth, float? availableHeight)
		{
			return GetHeightToFitInside (availableWidth, availableHeight, ImageWidth, ImageHeight, maxSizeRelativeToWidth, !IsSvg);
		}

		/// <summary>
		/// A zero width or height falls back to the golden ratio, so the divisions below never
		/// divide by zero.
		/// </summary>
		static float GetAspectRatio(float w, float h)
		{
			if (w == 0 || h == 0) {
				return GoldenRatio;
			}
			return w / h;
		}

		/// <summary>
		/// Take availableWidth 400 and a 200x100 bitmap: the ratio is 2 and heightFromWidth is 200,
		/// the pixel height 100 caps it at 100, a factor of 1 keeps 100, and an availableHeight of
		/// 80 gives 80. The pixel-height cap applies only when restrictToMaxSize is set, which the
		/// instance overload passes for bitmaps and not for SVGs.
		/// </summary>
		internal static int GetHeightToFitInside (float availableWidth, float? availableHeight, float w, float h, float maxSizeRelativeToWidth, bool restrictToMaxSize)
		{
			float aspectRatio = GetAspectRatio (w, h);
			var heightFromWidth = (int)Math.Floor (availableWidth / aspectRatio);
			// With the preference on, a tall image is limited to a square as wide as the available
			// width.
			if (KezaPreferences.ScaleImagesToFitInsideSquare && availableWidth < heightFromWidth)
				heightFromWidth = (int)availableWidth;
			
			if (restrictToMaxSize && h < heightFromWidth)
				heightFromWidth = (int)h;
			heightFromWidth = (int)(heightFromWidth * maxSizeRelativeToWidth);

			if (availableHeight != null && availableHeight.Value < heightFromWidth)
				heightFromWidth = (int)(availableHeight);
			
			return heightFromWidth;
		}

		/// <summary>
		/// Uses the same golden-ratio fallback, so an unloaded image still gets a width.
		/// </summary>
		internal int GetWidthForHeight (int height)
		{
			return (int)Math.Floor (height * GetAspectRatio (ImageWidth, ImageHeight));
		}

		internal int GetHeightForWidth (int width)
		{
			return (int)Math.Floor (width / GetAspectRatio (ImageWidth, ImageHeight));
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JalriTec.Core;
using JalriTec.Platform;

namespace JalriTec;

/// <summary>The phone file service: enumerate files on the phone, show a cached
/// thumbnail, fetch a file to the cache, save it somewhere else on demand.</summary>
public sealed class PhoneFilesManager
{
	/// <summary>How many entries one list fetch returns.</summary>
	public const int ListLimit = 24;
	/// <summary>How deep the background thumbnail prefetch reaches.</summary>
	private const int PrefetchCount = 6;
	/// <summary>Above this size, images are not prefetched automatically.</summary>
	private const long PrefetchMaxBytes = 15_728_640;

	private readonly AppHost _host;
	private readonly Dictionary<string, Item> _byId = new();
	private PhoneSession? _listedFor;
	private bool _prefetching;
	private DateTime _lastRefresh = DateTime.MinValue;

	public PhoneFilesManager(AppHost host)
	{
		_host = host;
		// Starting with an empty cache means no path from an earlier run is ever treated as a
		// fetched file.
		ClearCache();
	}

	public event Action? Changed;

	/// <summary>The tray list as it was last read; empty before the first successful read.</summary>
	public IReadOnlyList<Item> Items { get; private set; } = Array.Empty<Item>();

	/// <summary>Why the list could not be fetched.</summary>
	public string? Error { get; private set; }

	public bool Loading { get; private set; }

	/// <summary>The cache lives under the user cache directory and is cleared when
	/// the manager is created.</summary>
	public static string CacheRoot => Path.Combine(AppPaths.CacheDir, "vom-handy");

	/// <summary>Reads the tray list from the phone. Re-reads only when the session changed
	/// or the minimum interval has passed; failures are reported in <see cref="Error"/>.</summary>
	public async Task RefreshAsync(TopLevel? top, TimeSpan minInterval = default)
	{
		var session = _host.Session;
		if (session == null || !session.Has("phonefiles"))
		{
			// Only clears and notifies when there is something to clear, so repeated calls without
			// a session don't keep raising Changed.
			if (Items.Count > 0 || Error != null)
			{
				Items = Array.Empty<Item>();
				_byId.Clear();
				Error = null;
				Changed?.Invoke();
			}
			return;
		}
		// One read at a time. With the default zero interval, a call for the same session always
		// reads again.
		if (Loading || (ReferenceEquals(session, _listedFor) && DateTime.UtcNow - _lastRefresh < minInterval))
			return;
		Loading = true;
		Changed?.Invoke();
		try
		{
			var list = await session.GetPhoneFilesAsync(ListLimit, true, CancellationToken.None);
			if (!ReferenceEquals(session, _listedFor))
				_byId.Clear(); // a previous phone's list, ids can collide
			_listedFor = session;
			var next = new List<Item>();
			foreach (var file in list)
			{
				// Existing items are reused by id so their thumbnail, cached copy and in-flight
				// fetch survive a refresh.
				if (!_byId.TryGetValue(file.Id, out var item))
				{
					item = new Item(file) { Thumb = Decode(file.ThumbBytes) };
					_byId[file.Id] = item;
				}
				else if (item.File.Size != file.Size || item.File.Date != file.Date)
				{
					item.File = file;
					item.CachedPath = null;
					item.Storage = null;
					// Keeps the old thumbnail if the new one cannot be decoded.
					item.Thumb = Decode(file.ThumbBytes) ?? item.Thumb;
				}
				next.Add(item);
			}
			// Entries missing from the new list leave Items but stay in _byId while the session is
			// unchanged, so an id that comes back keeps its state.
			Items = next;
			Error = null;
			_lastRefresh = DateTime.UtcNow;
		}
		catch (PhoneFilesException e)
		{
			// Only a phone-side error empties the list; the other failures keep the previous list
			// and just set Error.
			Items = Array.Empty<Item>();
			Error = e.Message;
		}
		catch (OperationCanceledException)
		{
			Error = "Das Handy hat nicht geantwortet.";
		}
		catch (Exception e)
		{
			Error = "Liste nicht geladen: " + e.Message;
		}
		finally
		{
			Loading = false;
			Changed?.Invoke();
		}
		// Prefetch runs only after a successful read and is not awaited.
		if (top != null && Error == null)
			_ = PrefetchAsync(top);
	}

	/// <summary>Caches a few fresh images in the background so the grid fills in
	/// smoothly. The loop stops when the session is gone.</summary>
	private async Task PrefetchAsync(TopLevel top)
	{
		if (_prefetching)
			return;
		_prefetching = true;
		try
		{
			// Files with size zero are skipped. The byte limit is 15 × 1,048,576.
			var fresh = Items
				.Where(i => i.File.IsImage && i.File.Size is > 0 and <= PrefetchMaxBytes)
				.Take(PrefetchCount)
				.ToList();
			foreach (var item in fresh)
			{
				if (_host.Session == null)
					break;
				// A failed prefetch is ignored here; its message stays on the item.
				try { await EnsureCachedAsync(item, top); } catch { }
			}
		}
		finally { _prefetching = false; }
	}

	/// <summary>Pulls one file from the phone into the cache and turns it into a
	/// platform file reference; concurrent callers share one transfer.</summary>
	public Task<string> EnsureCachedAsync(Item it, TopLevel? top)
		=> it.Ready ? Task.FromResult(it.CachedPath!) : (it.Fetching ??= FetchAsync(it, top));

	/// <summary>
	/// Reached only through EnsureCachedAsync, which stores the task in Fetching so callers share
	/// it.
	/// </summary>
	private async Task<string> FetchAsync(Item it, TopLevel? top)
	{
		try
		{
			// Yields first, so a failure before the transfer starts ends after EnsureCachedAsync has
			// stored this task in Fetching, and the finally block below clears it.
			await Task.Yield();
			var session = _host.Session ?? throw new PhoneFilesException("closed");
			var dest = CachePath(it.File);
			SecureFiles.EnsureDirectory(AppPaths.CacheDir);
			SecureFiles.EnsureDirectory(CacheRoot);
			Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
			// Clears the last attempt's error before retrying.
			it.Error = null;
			it.Progress = 0;
			Changed?.Invoke();
			var progress = new Progress<double>(p =>
			{
				it.Progress = p;
				Changed?.Invoke();
			});
			var path = await session.FetchPhoneFileAsync(it.File, dest, progress, CancellationToken.None);
			it.CachedPath = path;
			// Ready also needs Storage, so a fetch counts as done only once the storage provider
			// resolves the path; without a top-level the main window's provider does.
			if ((top ?? _host.MainWindow)?.StorageProvider is { } provider)
				it.Storage = await provider.TryGetFileFromPathAsync(path);
			return path;
		}
		catch (Exception e)
		{
			it.Error = e is PhoneFilesException pe ? pe.Message : "Nicht geladen: " + e.Message;
			throw;
		}
		finally
		{
			it.Progress = null;
			// Clearing Fetching on success or failure lets a later call start a new transfer.
			it.Fetching = null;
			Changed?.Invoke();
		}
	}

	/// <summary>Saves a phone file somewhere the user picks, copied byte for byte.</summary>
	public async Task SaveAsAsync(Item it, Window owner)
	{
		// The destination is picked before fetching, so cancelling the picker downloads nothing.
		var provider = owner.StorageProvider;
		var dest = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = "Datei vom Handy speichern",
			SuggestedFileName = IncomingFiles.Sanitize(it.File.Name),
			ShowOverwritePrompt = true
		});
		var local = dest?.TryGetLocalPath();
		// A cancelled picker or a destination with no local path returns without a message.
		if (local == null)
			return;
		try
		{
			var src = await EnsureCachedAsync(it, owner);
			// Overwriting is fine because the picker already asked.
			File.Copy(src, local, overwrite: true);
			_host.SetActivity("Gespeichert: " + local);
		}
		catch (Exception e)
		{
			_host.SetActivity("Speichern fehlgeschlagen: " + (it.Error ?? e.Message));
		}
	}

	/// <summary>One-click save into the Downloads directory with collision safety.</summary>
	public async Task SaveToDownloadsAsync(Item it, TopLevel? top)
	{
		try
		{
			var src = await EnsureCachedAsync(it, top);
			var dir = AppPaths.DownloadsDir;
			Directory.CreateDirectory(dir);
			// UniquePath picks a free name so an existing download is never replaced.
			var dest = IncomingFiles.UniquePath(dir, IncomingFiles.Sanitize(it.File.Name));
			File.Copy(src, dest);
			_host.NotifySaved(dest);
		}
		catch (Exception e)
		{
			_host.SetActivity("Speichern fehlgeschlagen: " + (it.Error ?? e.Message));
		}
	}

	/// <summary>Opens a cached copy with the desktop's default application.</summary>
	public async Task OpenAsync(Item it, TopLevel? top)
	{
		try
		{
			var path = await EnsureCachedAsync(it, top);
			_host.Platform.OpenPath(path);
		}
		catch (Exception e)
		{
			_host.SetActivity("Öffnen fehlgeschlagen: " + (it.Error ?? e.Message));
		}
	}

	/// <summary>A per-file cache path under the final filename, so a
	/// default handler that keys on the extension still fires.</summary>
	private static string CachePath(PhoneFile f)
	{
		// Only ASCII letters, digits, '-' and '_' are kept, at most 40, so the id cannot leave
		// CacheRoot. For example, "a/b:c" becomes "abc".
		var sid = new string(f.Id.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').Take(40).ToArray());
		if (sid.Length == 0)
			sid = "x" + (uint)f.Id.GetHashCode();
		return Path.Combine(CacheRoot, sid, IncomingFiles.Sanitize(f.Name));
	}

	private static Bitmap? Decode(byte[]? bytes)
	{
		if (bytes == null || bytes.Length == 0)
			return null;
		// A bad thumbnail yields no image instead of failing the whole refresh.
		try { return new Bitmap(new MemoryStream(bytes)); }
		catch { return null; }
	}

	public void ClearCache()
	{
		try
		{
			if (Directory.Exists(CacheRoot))
				Directory.Delete(CacheRoot, recursive: true);
		}
		catch { }
	}

	/// <summary>One tray entry with everything the view needs. The thumbnail is the
	/// small preview the phone included in the list; the file is fetched on demand.</summary>
	public sealed class Item
	{
		internal Item(PhoneFile f)
		{
			File = f;
		}

		public PhoneFile File { get; internal set; }
		public Bitmap? Thumb { get; internal set; }
		public string? CachedPath { get; internal set; }
		public IStorageFile? Storage { get; internal set; }
		public double? Progress { get; internal set; }
		public string? Error { get; internal set; }
		internal Task<string>? Fetching;

		/// <summary>
		/// Checking that the file exists means a cache file deleted on disk leads to a new fetch.
		/// </summary>
		public bool Ready => Storage != null && CachedPath != null && System.IO.File.Exists(CachedPath);
	}
}

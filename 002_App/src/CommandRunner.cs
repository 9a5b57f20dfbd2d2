using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Forge.Engine.Game;
using Strings;

namespace App;

/// <summary>
/// Copies bundled files into the game folder, each checked against its recorded SHA-256.
/// When this process may not write there, the job is written to a file and run in an
/// elevated copy of this program, which writes its result next to the job.
/// </summary>
internal static class CommandRunner
{
	private const string NewSuffix = ".mioforge-new";
	private const string OldSuffix = ".mioforge-old";

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

	/// <summary>
	/// Where the elevated copy writes the result of a job file.
	/// </summary>
	private static string ResultPath(string path) => Path.ChangeExtension(path, StringTable.GetString62());

	/// <summary>
	/// The folders a copy's source may come from.
	/// </summary>
	private static string[] AllowedRoots(string baseFolder) =>
	[
		Path.Combine(baseFolder, StringTable.GetString63()),
		Path.Combine(baseFolder, StringTable.GetString49()),
	];

	public static string Sha256(string path)
	{
		using var stream = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(stream));
	}

	/// <summary>
	/// Applies the job here, or in an elevated copy when access is denied.
	/// </summary>
	public static async Task<Result> ApplyAsync(Job job)
	{
		try
		{
			return Execute(job, AppPaths.DataFolder);
		}
		catch (UnauthorizedAccessException)
		{
			// Only access denial triggers elevation; every other exception propagates to the
			// caller.
			return await RunElevatedAsync(job);
		}
	}

	private static async Task<Result> RunElevatedAsync(Job job)
	{
		var folder = Path.Combine(AppPaths.DataFolder, StringTable.GetString377());
		Directory.CreateDirectory(folder);
		var name = DateTime.Now.ToString(StringTable.GetString378()) + StringTable.GetString379()
			+ Guid.NewGuid().ToString(StringTable.GetString380()).Substring(0, 6);
		var jobPath = Path.Combine(folder, name + StringTable.GetString323());
		await File.WriteAllTextAsync(jobPath, JsonSerializer.Serialize(job, Json));
		try
		{
			var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
			{
				UseShellExecute = true,
				Verb = StringTable.GetString381(),
				ArgumentList = { StringTable.GetString210(), jobPath, StringTable.GetString211(), Sha256(jobPath) },
			};
			Process? process;
			try
			{
				process = Process.Start(startInfo);
			}
			catch (Win32Exception e) when (e.NativeErrorCode == 1223)
			{
				// The user declined the elevation prompt.
				return new(false, StringTable.GetString382(), []);
			}
			if (process is null)
				return new(false, StringTable.GetString383(), []);
			using var started = process;

			await process.WaitForExitAsync();
			var resultPath = ResultPath(jobPath);
			if (!File.Exists(resultPath))
				return new(false, $"{StringTable.GetString384()}{process.ExitCode}{StringTable.GetString385()}", []);
			return JsonSerializer.Deserialize<Result>(await File.ReadAllTextAsync(resultPath), Json)
				?? new(false, StringTable.GetString386(), []);
		}
		finally
		{
			// Both files are removed whatever the outcome, including a declined prompt.
			TryDelete(jobPath);
			TryDelete(ResultPath(jobPath));
		}
	}

	/// <summary>
	/// Entry point for the second process. Writes the result next to the job.
	/// </summary>
	public static int Run(string jobPath, string expectedSha256)
	{
		Result result;
		try
		{
			var bytes = File.ReadAllBytes(jobPath);
			// The hash passed on the command line ties this run to the exact bytes the unelevated
			// process wrote; a file altered in between is refused.
			if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedSha256,
					StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Job file does not match the recorded hash.");
			var job = JsonSerializer.Deserialize<Job>(bytes, Json) ?? throw new InvalidDataException("Empty job file.");
			// The copies are validated against the layout two folders up, not the GameFolder in the file.
			var base_ = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(jobPath))!)!;
			result = Execute(job, base_);
		}
		catch (Exception e)
		{
			result = new(false, e.Message, []);
		}
		// A failure to write the result is swallowed; the caller then reports the exit code
		// instead.
		try { File.WriteAllText(ResultPath(jobPath), JsonSerializer.Serialize(result, Json)); }
		catch (Exception) { }
		return result.Ok ? 0 : 1;
	}

	/// <summary>
	/// Check everything, stage everything, then flip it in. Separate passes, because a
	/// half-applied layout is the one thing this can't survive.
	/// </summary>
	private static Result Execute(Job job, string base_)
	{
		if (!GameInstall.IsLegacy(job.GameFolder))
			throw new InvalidDataException(job.GameFolder + " is missing launcher_library.jar.");

		// Normalised to end in exactly one backslash so prefix checks compare whole folder names.
		var gameRoot = Path.GetFullPath(job.GameFolder).TrimEnd('\\') + '\\';
		var staged = new List<(FileStream src, string live)>();
		try
		{
			foreach (var copy in job.Copies)
			{
				var src = Path.GetFullPath(copy.Source);
				// The trailing separator stops a sibling folder whose name merely starts with an
				// allowed root's name from passing.
				if (!AllowedRoots(base_).Any(z => src.StartsWith(Path.GetFullPath(z).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)))
					throw new InvalidDataException(copy.Source + " is not one of the bundled files.");

				var target = copy.Target.Replace('/', '\\').Trim('\\');
				// Empty, "." and ".." segments and any colon are refused before combining, so a
				// rooted, drive or stream path can't redirect the write.
				if (target.Length == 0 || target.Split('\\').Any(c => c is ".." or "." or "" || c.Contains(':')))
					throw new InvalidDataException(copy.Target + " tries to leave the game folder.");

				var live = Path.GetFullPath(Path.Combine(gameRoot, target));
				// Second check on the resolved path, in case normalisation still lands outside the
				// game root.
				if (!live.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException(copy.Target + " tries to leave the game folder.");
				// Walk up target's existing ancestors: the kernel follows a link
				// here, so the write would land wherever the link points.
				for (var p = live; p.Length > gameRoot.Length; p = Path.GetDirectoryName(p)!)
					if ((File.Exists(p) || Directory.Exists(p)) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint))
						throw new InvalidDataException(copy.Target + " holds a link in its way, which MioForge won't follow.");

				var stream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
				staged.Add((stream, live));
				// The stream is added to staged before hashing so the finally block still disposes
				// it when the hash check throws; the same open handle is later copied, so the
				// bytes written are the bytes hashed.
				if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), copy.Sha256, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException(copy.Source + " does not match the recorded hash.");
			}

			// Second pass: write each file next to its target.
			foreach (var (stream, live) in staged)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(live)!);
				// Hashing left the stream at its end; without this reset the staged file would be
				// empty.
				stream.Position = 0;
				using var dst = new FileStream(live + NewSuffix, FileMode.Create, FileAccess.Write, FileShare.None);
				stream.CopyTo(dst);
			}

			// Third pass: swap. An existing file is kept as .mioforge-old, so a
			// failure can put back what was already swapped.
			var swapped = new List<string>();
			foreach (var (stream, live) in staged)
			{
				try
				{
					// The replaced file is kept under OldSuffix so the rollback below can restore
					// it; a target that did not exist is simply moved in.
					if (File.Exists(live)) File.Replace(live + NewSuffix, live, live + OldSuffix, true);
					else File.Move(live + NewSuffix, live);
					swapped.Add(live);
				}
				catch
				{
					// Rollback only touches targets already swapped; a failure while restoring one
					// is ignored so the rest still get a chance before the original error is
					// rethrown.
					foreach (var done in swapped)
						try
						{
							if (File.Exists(done + OldSuffix)) File.Replace(done + OldSuffix, done, null, true);
							else File.Delete(done);
						}
						catch (IOException) { }
					throw;
				}
			}
			foreach (var live in swapped)
				TryDelete(live + OldSuffix);
			return new(true, null, swapped.ToArray());
		}
		finally
		{
			foreach (var (stream, live) in staged)
			{
				stream.Dispose();
				// Runs on success and failure alike, so no staged NewSuffix file is left beside
				// its target.
				TryDelete(live + NewSuffix);
			}
		}
	}

	/// <summary>
	/// Deletes a file if it exists; a file still in use is left behind.
	/// </summary>
	private static void TryDelete(string path)
	{
		try { if (File.Exists(path)) File.Delete(path); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	public sealed record Copy(string Source, string Target, string Sha256);

	public sealed record Job(string GameFolder, Copy[] Copies);

	public sealed record Result(bool Ok, string? Error, string[] Written);
}

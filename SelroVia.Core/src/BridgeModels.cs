/*
 * Runs an external executable as a child process and exchanges one JSON object per line with it
 * over standard input and output. BridgeClient writes a single BridgeRequest, then reads events
 * line by line and passes each to the caller's callback. A "conflicts" event pauses reading until
 * the resolver answers, and the answer goes back as a "resolveBatch" request. A "result" event
 * ends the loop and an "error" event throws. The records below are the JSON payloads, serialized
 * with web defaults.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SelroVia.Core;

public sealed class BridgeClient(string executable)
{
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

	/// <summary>
	/// Wraps a resolver that returns only choices into a ConflictResolution, so NoteEdits keeps its
	/// empty default.
	/// </summary>
	public Task<BridgeEvent> RunAsync(BridgeRequest request, Action<BridgeEvent> onEvent, Func<BridgeEvent, CancellationToken, Task<Dictionary<string, string>>> resolve, CancellationToken cancellationToken) => RunWithEditsAsync(request, onEvent, async (batch, token) => new ConflictResolution { Choices = await resolve(batch, token) }, cancellationToken);

	public async Task<BridgeEvent> RunWithEditsAsync(BridgeRequest request, Action<BridgeEvent> onEvent, Func<BridgeEvent, CancellationToken, Task<ConflictResolution>> resolve, CancellationToken cancellationToken)
	{
		if (!File.Exists(executable))
			throw new FileNotFoundException("Der Go-Kern fehlt. Führe zuerst scripts/build.ps1 aus.", executable);
		if (request.Action == "merge" && File.Exists(request.Output)) throw new IOException("Die Zieldatei existiert bereits. Wähle einen neuen Dateinamen.");
		// For merge, the work folder is a fresh ".selrovia-<guid>" directory beside the output
		// file, otherwise it sits under a SelroVia folder in the temp path. A merge request
		// without Output throws here, before anything is created.
		var work = Path.GetFullPath(Path.Combine(request.Action == "merge" ? Path.GetDirectoryName(Path.GetFullPath(request.Output ?? throw new ArgumentException("Die Zieldatei fehlt."))) : Path.GetFullPath(Path.Combine(Path.GetTempPath(), "SelroVia"))!, $".selrovia-{Guid.NewGuid():N}"));
		Directory.CreateDirectory(work);
		// The child learns the work folder through TempDirectory and also runs with it as its
		// working directory.
		request = request with { TempDirectory = work };
		using var process = new Process { StartInfo = new ProcessStartInfo(executable) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work } };
		// Recomputes the parent folder used for work, so the finally block deletes work only when
		// it lies under this root.
		var root = request.Action == "merge" ? Path.GetDirectoryName(Path.GetFullPath(request.Output!)) : Path.GetFullPath(Path.Combine(Path.GetTempPath(), "SelroVia"));
		bool started = false;
		try
		{
			cancellationToken.ThrowIfCancellationRequested();
			process.Start(); started = true;
			// On cancellation the process tree is killed, which ends the pending stdout read in
			// the loop below.
			using var registration = cancellationToken.Register(() => Kill(process));
			// Standard error is drained at the same time, so a full error pipe cannot stall the
			// child while stdout is being read.
			var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
			await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions));
			await process.StandardInput.FlushAsync(cancellationToken);
			BridgeEvent? result = null;
			string? line;
			while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
			{
				var message = JsonSerializer.Deserialize<BridgeEvent>(line, JsonOptions) ?? throw new InvalidDataException("Der Go-Kern hat eine leere Antwort gesendet.");
				if (message.Type == "error") throw new InvalidOperationException(message.Message ?? "Der Go-Kern meldet einen Fehler.");
				onEvent(message);
				if (message.Type == "conflicts")
				{
					var resolution = await resolve(message, cancellationToken);
					await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new BridgeRequest { Action = "resolveBatch", Choices = resolution.Choices, NoteEdits = resolution.NoteEdits }, JsonOptions));
					await process.StandardInput.FlushAsync(cancellationToken);
				}
				// Disposing the registration after a result means a later cancellation no longer
				// kills the process, so the child can finish and exit normally.
				if (message.Type == "result") { result = message; registration.Dispose(); break; }
			}
			// Without a result, the wait honours cancellation, and cancellation then throws
			// instead of reporting an exit code.
			await process.WaitForExitAsync(result == null ? cancellationToken : CancellationToken.None);
			if (result == null) cancellationToken.ThrowIfCancellationRequested();
			var details = await errors;
			// A nonzero exit code or a missing result throws with the trimmed stderr text, or with
			// the exit code when stderr is blank.
			if (process.ExitCode != 0 || result == null) throw new InvalidOperationException(string.IsNullOrWhiteSpace(details) ? $"Der Go-Kern wurde ohne Ergebnis beendet (Code {process.ExitCode})." : details.Trim());
			return result;
		}
		catch (Exception) when (cancellationToken.IsCancellationRequested)
		{
			// Any failure while the token is cancelled, including errors caused by the killed
			// child, surfaces as a cancellation.
			throw new OperationCanceledException(cancellationToken);
		}
		finally
		{
			// The child is killed and awaited before deletion, so the work folder is not removed
			// while the child is still running.
			if (started) { Kill(process); await process.WaitForExitAsync(CancellationToken.None); }
			// Adding a trailing separator keeps a root such as "C:\Out" from matching
			// "C:\Outside\...". Deletion errors are ignored.
			if (work.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) try { Directory.Delete(work, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// A process that was never started or has already exited makes Kill throw. These exceptions
	/// are swallowed so cleanup can continue.
	/// </summary>
	private static void Kill(Process process) { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) when (process.HasExited) { } }
}

public sealed record BackupStats
{
	public int Note { get; init; }
	public int Bookmark { get; init; }
	public int UserMark { get; init; }
	public int InputField { get; init; }
	public int Playlist { get; init; }
	public int PlaylistItem { get; init; }

	/// <summary>
	/// Lists five of the six counts and leaves out PlaylistItem.
	/// </summary>
	public string Summary => $"{Note} Notizen · {UserMark} Markierungen · {Bookmark} Lesezeichen · {InputField} Eingabefelder · {Playlist} Playlists";
}

public sealed record BridgeRequest
{
	/// <summary>
	/// Because the default is "merge", RunWithEditsAsync requires Output and refuses a file that
	/// already exists.
	/// </summary>
	public string Action { get; init; } = "merge";
	public string? Left { get; init; }
	public string? Right { get; init; }
	public string? Output { get; init; }
	public string? TempDirectory { get; init; }
	public Dictionary<string, string>? Policies { get; init; }
	public string? Key { get; init; }
	public string? Side { get; init; }
	public Dictionary<string, string>? Choices { get; init; }
	public Dictionary<string, NoteTextEdits>? NoteEdits { get; init; }
	public string? Table { get; init; }
	public int Offset { get; init; }
}

public sealed record ConflictResolution
{
	public Dictionary<string, string> Choices { get; init; } = [];
	public Dictionary<string, NoteTextEdits> NoteEdits { get; init; } = [];
}

public sealed record NoteTextEdits
{
	public string? Left { get; init; }
	public string? Right { get; init; }
	public string? Combined { get; init; }
}

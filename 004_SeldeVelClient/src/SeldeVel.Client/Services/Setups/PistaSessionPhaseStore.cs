/*
 * Keeps one manual pista phase per session as a small versioned JSON file, named by the session
 * id, under an absolute root directory. Read tells an absent file (no phase, not failed) apart
 * from a file that cannot be read, is the wrong size or holds invalid content (failed). Save
 * writes the entry to a uniquely named temporary file and then moves it over the target, so the
 * target is replaced only after the full text is written.
 */
using System;
using System.IO;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Setups
{
    /// <summary>Persists only the pista phase; setups and manifests are never stored here.</summary>
    public sealed class PistaSessionPhaseStore
    {
        private string root;

        public PistaSessionPhaseStore(string root) => this.root = root;

        private string FilePath(Guid sessionId)
        {
            // The root is checked on every call, not in the constructor, and an empty session id
            // is refused; Read calls this outside its try block, so the ArgumentException reaches
            // the caller instead of becoming a failed result.
            if (!Path.IsPathFullyQualified(root) || sessionId == Guid.Empty)
                throw new ArgumentException("An absolute root and session id are required.");
            return Path.Combine(root, sessionId.ToString("N") + ".json");
        }

        public ReadResult Read(Guid sessionId)
        {
            var path = FilePath(sessionId);
            try
            {
                if (Directory.Exists(path)) return new ReadResult(null, Failed: true);
                if (!File.Exists(path)) return new ReadResult(null, Failed: false);
                var size = new FileInfo(path).Length;
                // An empty file or one over 1024 bytes counts as failed without being parsed,
                // which caps how much text is read.
                if (size <= 0 || size > 1024) return new ReadResult(null, Failed: true);
                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
                // Only version 1 with a defined enum value is accepted; a file holding JSON null
                // deserializes to null and so also reads as failed.
                return entry is { Version: 1 } && Enum.IsDefined(entry.Phase)
                    ? new ReadResult(entry.Phase, Failed: false)
                    : new ReadResult(null, Failed: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return new ReadResult(null, Failed: true);
            }
        }

        public void Save(Guid sessionId, PistaManualPhase phase)
        {
            if (!Enum.IsDefined(phase)) throw new ArgumentOutOfRangeException(nameof(phase));
            var path = FilePath(sessionId);
            Directory.CreateDirectory(root);
            // The random suffix keeps two concurrent saves for the same session from writing into
            // the same temporary file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(new Entry(1, phase)));
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this deletes only what a
                // failed write or move left behind.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private sealed record Entry(int Version, PistaManualPhase Phase);

        public readonly record struct ReadResult(PistaManualPhase? Phase, bool Failed);
    }
}

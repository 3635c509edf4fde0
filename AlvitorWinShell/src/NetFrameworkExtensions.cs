using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Alvitor.WinShell;

/// <summary>
/// Members of newer .NET that the shell's code calls and that .NET Framework 4.8 lacks, where no
/// package supplies them.
/// </summary>
internal static class NetFrameworkExtensions
{
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>.NET Framework's folder dialog always shows its description in the body.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(Path)
    {
        /// <summary>
        /// A drive root or UNC path on Windows, a path from "/" elsewhere.
        /// </summary>
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '\\'
                ? path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]) ||
                  path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])
                : path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(ProcessStartInfo info)
    {
        /// <summary>
        /// Polyfill's list leaves an argument with no space or double quote unquoted, and Mono splits
        /// a command line as a POSIX shell does, dropping single quotes. Every argument is quoted
        /// here, in the Windows way, which Mono reads back unchanged too.
        /// </summary>
        public Collection<string> ArgumentList => ArgumentLists.GetValue(info, owner => new QuotedArgumentList(owner));
    }

    private static readonly ConditionalWeakTable<ProcessStartInfo, QuotedArgumentList> ArgumentLists = new();

    private static bool IsSeparator(char c) => c is '\\' or '/';

    private sealed class QuotedArgumentList(ProcessStartInfo owner) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            // Backslashes before a quote or the end are doubled and the quote escaped.
            owner.Arguments = string.Join(" ", this.Select(argument => "\"" +
                Regex.Replace(argument, "(\\\\*)(\"|\\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\""));
        }
    }
}

/// <summary>
/// .NET Framework has no SocketsHttpHandler; its HttpClientHandler has UseProxy and
/// AllowAutoRedirect, and connections to a local port end with the service that holds it.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; }
}

// STAND-IN, not Windows PowerShell. Windows PowerShell's engine (System.Management.Automation) ships
// only with Windows and no registry serves it for .NET Framework, so this plain replacement holds just
// the members that Launcher.cs and UiRunspaceScope.cs use, letting the exe build and start elsewhere.
// It runs no script: Invoke() ends in the Failed state with a NotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation {
    public enum PSInvocationState { NotStarted, Running, Completed, Failed }

    /// <summary>The state of a pipeline and, once it failed, why.</summary>
    public sealed class PSInvocationStateInfo {
        public PSInvocationState State { get; internal set; }
        public Exception Reason { get; internal set; }
    }

    /// <summary>Where a failed statement stood in the script.</summary>
    public sealed class InvocationInfo {
        public string PositionMessage { get; internal set; }
    }

    /// <summary>A non-terminating error written by the script.</summary>
    public class ErrorRecord {
        public string ScriptStackTrace { get; internal set; }
        public InvocationInfo InvocationInfo { get; internal set; }
    }

    /// <summary>The streams a script writes besides its output.</summary>
    public sealed class PSDataStreams {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    /// <summary>A pipeline on a runspace; this stand-in refuses to run it.</summary>
    public sealed class PowerShell : IDisposable {
        private readonly List<string> scripts = new List<string>();

        private PowerShell() { }

        public Runspace Runspace { get; set; }
        public PSInvocationStateInfo InvocationStateInfo { get; } = new PSInvocationStateInfo();
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() {
            return new PowerShell();
        }

        public PowerShell AddScript(string script) {
            scripts.Add(script);
            return this;
        }

        /// <summary>Ends in the Failed state, because only Windows PowerShell can run the script.</summary>
        public void Invoke() {
            InvocationStateInfo.State = PSInvocationState.Failed;
            InvocationStateInfo.Reason = new NotSupportedException("Windows PowerShell (System.Management.Automation on Windows) is needed to run the script; this build has only the stand-in, which runs no script (" + scripts.Count + " script(s) refused).");
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Language {
    public sealed class Token { }

    public sealed class ParseError {
        public string Message { get; internal set; }
    }

    /// <summary>Stands in for PowerShell's parser: it reads nothing, so it reports no tokens and no errors.</summary>
    public static class Parser {
        public static void ParseInput(string input, out Token[] tokens, out ParseError[] errors) {
            tokens = new Token[0];
            errors = new ParseError[0];
        }
    }
}

namespace System.Management.Automation.Runspaces {
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    /// <summary>The variables a host hands to the script.</summary>
    public sealed class SessionStateProxy {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public void SetVariable(string name, object value) {
            variables[name] = value;
        }
    }

    /// <summary>Where a script would run, with the thread's default runspace.</summary>
    public class Runspace : IDisposable {
        [ThreadStatic]
        private static Runspace defaultRunspace;

        public static Runspace DefaultRunspace {
            get { return defaultRunspace; }
            set { defaultRunspace = value; }
        }

        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        public void Open() { }

        public void Dispose() { }
    }

    public static class RunspaceFactory {
        public static Runspace CreateRunspace() {
            return new Runspace();
        }
    }
}

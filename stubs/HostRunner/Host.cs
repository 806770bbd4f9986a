// The CAD host application, played by the host runner: it opens the documents, loads the
// plug-in by path and calls its IExtensionApplication.Initialize on the UI thread, runs typed
// commands and answers prompts from input lines, and plays the host's assistant palette
// (@message lines go to the plug-in's assistant callback on a worker thread).
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostRunner;

public sealed class Host : IHostConsole
{
    private readonly TextWriter _out;
    private readonly object _gate = new();
    private readonly UiLoop _ui;
    private readonly Dictionary<string, MethodInfo> _commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Assembly> _scanned = new();
    private int _busy;
    private bool _promptWaiting;
    private string? _promptAnswer;
    private bool _answerReady;
    private bool _inputEnded;

    public Host(TextWriter output)
    {
        _out = output;
        _ui = new UiLoop(e => Write($"\n[host] exception in posted call: {e.GetBaseException().Message}\n"), OnBusyChange);
    }

    /// <summary>
    /// Opens the drawings (or one new drawing), loads the plug-in and initializes it on the UI
    /// thread, as the CAD host does at startup.
    /// </summary>
    public void Start(string pluginPath, string? product, IReadOnlyList<string> drawings)
    {
        pluginPath = Path.GetFullPath(pluginPath);
        NativeHost.Load(Path.GetDirectoryName(pluginPath)!);
        NativeHost.SetProduct(product);
        NativeHost.RegisterHostHandlers(
            servers =>
            {
                Write($"\n[UpdateMCPServer] {servers}\n");
                return 1;
            },
            (message, args) =>
            {
                Write($"\n[SendMessageToAssistantUI] {message} {args}\n");
                return "{}";
            });

        CoreApplication.DocumentManager.Host = this;
        Run(() =>
        {
            // The civil product carries the civil add-on's managed API from its start, so the civil
            // objects of the drawings it opens are known.
            if (product == "C3D")
                Assembly.Load("CivilApi");
            if (drawings.Count == 0)
                CoreApplication.DocumentManager.Add("Drawing1.dwg");
            foreach (var drawing in drawings)
                CoreApplication.DocumentManager.Open(drawing);

            var plugin = Assembly.LoadFrom(pluginPath);
            foreach (var type in plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
                ((IExtensionApplication)Activator.CreateInstance(type)!).Initialize();
        });
    }

    /// <summary>
    /// Takes one input line: the answer to a waiting prompt, an @message for the assistant
    /// callback, QUIT, or a command name. Returns when the host is idle again or a prompt waits.
    /// </summary>
    public void Feed(string line)
    {
        lock (_gate)
        {
            if (_promptWaiting && !_answerReady)
            {
                _promptAnswer = line;
                _answerReady = true;
                Monitor.PulseAll(_gate);
                WaitIdleOrPrompt();
                return;
            }
        }

        string text = line.Trim();
        if (text.Length == 0)
            return;
        if (text.StartsWith('@'))
            Assistant(text.Substring(1));
        else if (text.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
            Quit();
        else
            Post(() => RunCommand(text));
        lock (_gate)
            WaitIdleOrPrompt();
    }

    /// <summary>End of input: a waiting prompt is cancelled, then the host quits.</summary>
    public void Quit()
    {
        lock (_gate)
        {
            _inputEnded = true;
            Monitor.PulseAll(_gate);
        }
        Run(CoreApplication.RaiseQuitWillStart);
        // A plug-in stops by unregistering its callbacks from the palette.
        if (NativeHost.InvokeAssistant("mcpServers", "{}") != null || NativeHost.LaunchPalette("{}"))
            Write("\n[host] a palette callback is still registered after quit\n");
        _ui.Complete();
        _ui.Join();
    }

    private void Assistant(string text)
    {
        int space = text.IndexOf(' ');
        string message = space < 0 ? text : text.Substring(0, space);
        string args = space < 0 ? "{}" : text.Substring(space + 1).Trim();
        OnBusyChange(+1);
        Task.Run(() =>
        {
            try
            {
                if (message == "paletteLaunch")
                {
                    if (!NativeHost.LaunchPalette(args))
                        Write("\n[palette] no palette callback registered\n");
                    return;
                }
                string? reply = NativeHost.InvokeAssistant(message, args);
                Write(reply == null ? "\n[assistant] no assistant callback registered\n" : $"\n{reply}\n");
            }
            catch (System.Exception e)
            {
                Write($"\n[assistant] {message} failed: {e.GetBaseException().Message}\n");
            }
            finally
            {
                OnBusyChange(-1);
            }
        });
    }

    private void RunCommand(string name)
    {
        var doc = CoreApplication.DocumentManager.MdiActiveDocument;
        if (!TryFindCommand(name, out var method))
        {
            if (!TrySystemVariable(name))
                Write($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.\n");
            return;
        }
        if (doc != null) doc.CommandInProgress = method.GetCustomAttribute<CommandMethodAttribute>()!.GlobalName.ToUpperInvariant();
        try
        {
            object? target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType!);
            method.Invoke(target, null);
        }
        finally
        {
            if (doc != null) doc.CommandInProgress = "";
        }
    }

    /// <summary>A system variable typed as a command: its value is shown and a new one may be entered.</summary>
    private bool TrySystemVariable(string name)
    {
        object value;
        try { value = CoreApplication.GetSystemVariable(name); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
        string? answer = ReadLine($"\nEnter new value for {name.ToUpperInvariant()} <{value}>: ");
        if (!string.IsNullOrWhiteSpace(answer))
            CoreApplication.SetSystemVariable(name, value is string ? answer.Trim() : Convert.ChangeType(answer.Trim(), value.GetType()));
        return true;
    }

    /// <summary>Commands of the loaded assemblies that use the host's API, where every condition attribute evaluates true.</summary>
    private bool TryFindCommand(string name, out MethodInfo method)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!_scanned.Add(assembly) || !assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(CommandMethodAttribute).Assembly.GetName().Name))
                continue;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)))
            {
                var attr = m.GetCustomAttribute<CommandMethodAttribute>();
                if (attr == null) continue;
                bool enabled = m.GetCustomAttributes().Concat(m.DeclaringType!.GetCustomAttributes()).OfType<ICondition>().All(c => c.Evaluate());
                if (enabled) _commands[attr.GlobalName] = m;
            }
        }
        return _commands.TryGetValue(name, out method!);
    }

    // IHostConsole: called by the stand-in's documents and editor.

    public string? ReadLine(string prompt)
    {
        Write(prompt);
        lock (_gate)
        {
            _promptWaiting = true;
            _answerReady = false;
            Monitor.PulseAll(_gate);
            while (!_answerReady && !_inputEnded)
                Monitor.Wait(_gate);
            _promptWaiting = false;
            string? answer = _answerReady ? _promptAnswer : null;
            _answerReady = false;
            return answer;
        }
    }

    public void Write(string text)
    {
        lock (_out)
        {
            _out.Write(text);
            _out.Flush();
        }
    }

    /// <summary>SendStringToExecute: each line of the text runs as typed input once the UI thread gets to it.</summary>
    public void QueueInput(Document document, string text)
    {
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            Post(() => RunCommand(line));
    }

    private void Post(Action action) => _ui.Post(_ => action(), null);

    /// <summary>Runs the action on the UI thread and waits for it.</summary>
    private void Run(Action action)
    {
        if (_ui.IsUiThread) action();
        else _ui.Send(_ => action(), null);
    }

    private void OnBusyChange(int delta)
    {
        lock (_gate)
        {
            _busy += delta;
            Monitor.PulseAll(_gate);
        }
    }

    private void WaitIdleOrPrompt()
    {
        while (_busy > 0 && !(_promptWaiting && !_answerReady) && !_inputEnded)
            Monitor.Wait(_gate);
    }
}

// Stand-in for the CAD host's managed runtime (Autodesk.AutoCAD.Runtime): extension-application
// and command attributes, the host's exception and its runtime class information, which here
// is read off the CLR types.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>A condition attribute on a command class or method; the command exists only when it evaluates true.</summary>
    public interface ICondition
    {
        bool Evaluate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPaperSpace = 64,
        Session = 0x200000,
        NoHistory = 0x800000,
        NoUndoMarker = 0x1000000,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public enum ErrorStatus
    {
        OK = 0,
        InvalidInput = 3,
        NullObjectId = 5,
        KeyNotFound = 54,
        NotOpenForWrite = 81,
        WasErased = 86,
        FileNotFound = 148,
        InvalidKey = 167,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => RXClass.For(type);
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    /// <summary>Runtime class of an object: one per CLR type, its parent being the base type's.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> _classes = new();
        private readonly Type _type;
        private RXClass(Type type) { _type = type; }

        internal static RXClass For(Type type)
        {
            lock (_classes)
            {
                if (!_classes.TryGetValue(type, out var c))
                    _classes[type] = c = new RXClass(type);
                return c;
            }
        }

        public string Name => "AcDb" + _type.Name;
        public string DxfName => _type.Name.ToUpperInvariant();
        public RXClass? MyParent => _type.BaseType != null && typeof(RXObject).IsAssignableFrom(_type.BaseType) ? For(_type.BaseType) : null;
        public bool IsDerivedFrom(RXClass other) => other._type.IsAssignableFrom(_type);
    }
}

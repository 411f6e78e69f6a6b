// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): not the real product.
// The plug-in interface, the attributes the host reads, and the host's own exception.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>What the host calls on a loaded plug-in: Initialize once on load, Terminate on the way out.</summary>
    public partial interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPaperSpace = 8, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public enum ErrorStatus
    {
        OK = 0, InvalidInput, NullObjectId, WasErased, KeyNotFound, DuplicateRecordName, UnknownHandle,
        OnLockedLayer, NotApplicable, InvalidExtents, PointNotOnEntity, NotOpenForWrite, FileNotFound, OutOfRange
    }

    /// <summary>The host's exception: carries an ErrorStatus; its message is the status name.</summary>
    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base("e" + status) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}

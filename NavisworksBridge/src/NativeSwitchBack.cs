using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NavisworksBridge
{
    /// <summary>
    /// Native aligned-view "go back / switch back" (SWITCHBACK).
    ///
    /// There is no public managed command for it, so it is driven through the UCIP interop
    /// <c>LcRmFrameworkInterface.ExecuteCommand</c>.
    ///
    /// Everything is resolved by reflection and guarded. If the path is not usable the caller
    /// gets an "unavailable" result and every other operation is unaffected.
    /// </summary>
    internal static class NativeSwitchBack
    {
        const string FrameworkType = "Autodesk.Navisworks.Api.Interop.LcRmFrameworkInterface";
        const string ExecutionContextType = "Autodesk.Navisworks.Api.Interop.LcUCIPExecutionContext";
        const string ApplicationType = "Autodesk.Navisworks.Api.Application";
        const string ExecuteCommandMethod = "ExecuteCommand";
        // LcUCIPExecutionContext.eRIBBON
        const string RibbonContextName = "eRIBBON";
        const string UserMessagePostedEvent = "UserMessagePosted";

        internal static bool IsAvailable => ExecuteCommand.Value != null;

        internal static string UnavailableMessage
        {
            get
            {
                return "Autodesk.Navisworks.Api.Interop.LcRmFrameworkInterface.ExecuteCommand was not found in this Navisworks build. " +
                       "Native SwitchBack is unavailable here; every other Navisworks tool is unaffected.";
            }
        }

        /// <summary>
        /// Invoke the native command, passing an execution context when the resolved overload takes one.
        /// </summary>
        internal static bool TryExecuteCommand(string command, out string error)
        {
            error = null;
            var method = ExecuteCommand.Value;
            if (method == null)
            {
                error = UnavailableMessage;
                return false;
            }

            try
            {
                var parameters = method.GetParameters();
                var arguments = parameters.Length == 1
                    ? new object[] { command }
                    : new object[] { command, ResolveExecutionContext(parameters[1].ParameterType) };
                method.Invoke(null, arguments);
                return true;
            }
            catch (TargetInvocationException ex)
            {
                error = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Run <paramref name="action"/> and hand back what Navisworks said while it ran.
        ///
        /// UCIP reports command failures through the <c>UserMessagePosted</c> event rather than by
        /// throwing, so we subscribe for the duration of the call and return what was captured.
        /// </summary>
        internal static List<MessageRecord> RunWithMessages(Action action)
        {
            var messages = new List<MessageRecord>();

            var messageEvent = UserMessageEvent.Value;
            Delegate handler = null;
            if (messageEvent?.EventHandlerType != null)
            {
                try
                {
                    var sink = new MessageListener(messages);
                    handler = Delegate.CreateDelegate(messageEvent.EventHandlerType, sink, nameof(MessageListener.OnMessage), false, false);
                    if (handler != null)
                    {
                        messageEvent.AddEventHandler(null, handler);
                    }
                    else
                    {
                        handler = null;
                    }
                }
                catch
                {
                    handler = null; // message capture is best-effort; the call still runs
                }
            }

            try
            {
                action();
            }
            finally
            {
                if (handler != null)
                {
                    try { messageEvent.RemoveEventHandler(null, handler); } catch { }
                }
            }

            return messages;
        }

        internal static object DescribeSwitchBack(string commandId)
        {
            return new
            {
                commandId,
                nativeMethod = FrameworkType + "." + ExecuteCommandMethod,
                executionContext = ExecutionContextType + "." + RibbonContextName,
                interfaceResolved = IsAvailable ? "resolved at runtime" : "not available on this Navisworks build",
                ribbonLocation = "Item Tools → SwitchBack (RoamerGUI_OM_TRACKBACK)",
            };
        }

        static MethodInfo ResolveExecuteCommand()
        {
            var framework = ResolveType(FrameworkType);
            if (framework == null)
            {
                return null;
            }

            // ExecuteCommand(String) and ExecuteCommand(String, LcUCIPExecutionContext).
            // Match on the name and arity so we work across SDK drift.
            return framework.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == ExecuteCommandMethod
                                  && (m.GetParameters().Length == 1 || m.GetParameters().Length == 2)
                                  && m.GetParameters()[0].ParameterType == typeof(string));
        }

        /// <summary>
        /// Resolve the message event without referencing its declaring namespace at compile
        /// time. If absent, command-failure text is simply not captured and everything else
        /// still works.
        /// </summary>
        static EventInfo ResolveUserMessageEvent()
        {
            var application = ResolveType(ApplicationType);
            return application?.GetEvent(UserMessagePostedEvent, BindingFlags.Public | BindingFlags.Static);
        }

        static Type ResolveType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType(fullName, throwOnError: false);
                }
                catch
                {
                    continue;
                }

                if (type != null)
                {
                    return type;
                }
            }

            return Type.GetType(fullName, throwOnError: false);
        }

        /// <summary>
        /// Prefer the ribbon execution context when the parameter is an enum that has it;
        /// otherwise fall back to the enum's first value.
        /// </summary>
        static object ResolveExecutionContext(Type parameterType)
        {
            if (!parameterType.IsEnum)
            {
                return null;
            }

            var names = Enum.GetNames(parameterType);
            foreach (var name in names)
            {
                if (string.Equals(name, RibbonContextName, StringComparison.OrdinalIgnoreCase))
                {
                    return Enum.Parse(parameterType, name);
                }
            }

            return Enum.GetValues(parameterType).Cast<object>().FirstOrDefault();
        }

        static readonly Lazy<MethodInfo> ExecuteCommand = new(ResolveExecuteCommand);
        static readonly Lazy<EventInfo> UserMessageEvent = new(ResolveUserMessageEvent);

        /// <summary>A UserMessagePosted message captured while a command ran.</summary>
        internal sealed class MessageRecord
        {
            public string Category;
            public string Source;
            public string Message;
            public string ExtendedMessage;

            public bool IsError => string.Equals(Category, "Error", StringComparison.OrdinalIgnoreCase);

            public object ToPayload() => new
            {
                category = Category,
                source = Source,
                message = Message,
                details = ExtendedMessage,
            };
        }

        /// <summary>
        /// Collects UserMessage args by reading their properties by name, so it keeps working
        /// if the arg type changes assembly.
        /// </summary>
        private sealed class MessageListener
        {
            private readonly List<MessageRecord> target;
            internal MessageListener(List<MessageRecord> target) => this.target = target;

            public void OnMessage(object sender, EventArgs args)
            {
                target.Add(new MessageRecord
                {
                    Category = StringProperty(args, "Category"),
                    Source = StringProperty(args, "Source"),
                    Message = StringProperty(args, "Message"),
                    ExtendedMessage = StringProperty(args, "ExtendedMessage"),
                });
            }

            static string StringProperty(object target, string name)
            {
                try
                {
                    return target.GetType().GetProperty(name)?.GetValue(target)?.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}

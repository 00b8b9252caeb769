// Stand-in for the running Visual Studio, compiled into VSControl only off Windows, where there
// is no IDE to attach to through COM. It is not Visual Studio: it implements just the EnvDTE
// members that Program calls, through Castle DynamicProxy, works on real files and prints what
// the IDE would show, one line an action, marked "[Visual Studio]".
using Castle.DynamicProxy;
using EnvDTE;
using System;
using System.Collections.Generic;
using System.IO;

namespace VSControl
{
    /// <summary>
    /// Shadows System.Runtime.InteropServices.Marshal inside namespace VSControl, so that
    /// Program's GetActiveObject call attaches to the stand-in.
    /// </summary>
    static class Marshal
    {
        public static object GetActiveObject(string progID)
        {
            return VisualStudioStandIn.Ide.Start();
        }
    }
}

namespace VisualStudioStandIn
{
    using Member = Func<object[], object?>;

    /// <summary>
    /// Answers the calls on one stand-in object by the called member's name.
    /// </summary>
    sealed class Members : IInterceptor
    {
        private readonly Dictionary<string, Member> myMembers;

        public Members(Dictionary<string, Member> aMembers)
        {
            myMembers = aMembers;
        }

        public void Intercept(IInvocation invocation)
        {
            if (!myMembers.TryGetValue(invocation.Method.Name, out Member? member))
            {
                throw new NotImplementedException("The Visual Studio stand-in has no " + invocation.Method.DeclaringType?.Name + "." + invocation.Method.Name);
            }
            invocation.ReturnValue = member(invocation.Arguments);
        }
    }

    static class Ide
    {
        private static readonly ProxyGenerator generator = new ProxyGenerator();

        private static T Make<T>(Dictionary<string, Member> members, params Type[] alsoImplements)
        {
            return (T)generator.CreateInterfaceProxyWithoutTarget(typeof(T), alsoImplements, new Members(members));
        }

        private static object? Say(string what)
        {
            Console.WriteLine("[Visual Studio] " + what);
            return null;
        }

        /// <summary>
        /// The IDE with its main window; it opens files from disk.
        /// </summary>
        public static DTE Start()
        {
            Window mainWindow = Make<Window>(new Dictionary<string, Member>
            {
                ["set_Visible"] = a => Say((bool)a[0] ? "main window shown" : "main window hidden"),
                ["Activate"] = _ => Say("main window activated"),
            });
            ItemOperations itemOperations = Make<ItemOperations>(new Dictionary<string, Member>
            {
                ["OpenFile"] = a => Open((string)a[0]),
            });
            return Make<DTE>(new Dictionary<string, Member>
            {
                ["get_ItemOperations"] = _ => itemOperations,
                ["get_MainWindow"] = _ => mainWindow,
            });
        }

        private static Window Open(string aPath)
        {
            string fullName = Path.GetFullPath(aPath);
            // A missing file fails here, as it does in the IDE.
            string[] lines = File.ReadAllText(fullName).Replace("\r\n", "\n").Split('\n');
            Say("opened " + fullName);
            TextSelection selection = Selection(lines);
            Document document = Make<Document>(new Dictionary<string, Member>
            {
                ["get_FullName"] = _ => fullName,
                ["get_Selection"] = _ => selection,
            });
            return Make<Window>(new Dictionary<string, Member>
            {
                ["get_Document"] = _ => document,
            });
        }

        /// <summary>
        /// The caret of a document; lines and columns count from 1, a line break counts as one
        /// character.
        /// </summary>
        private static TextSelection Selection(string[] lines)
        {
            object? MoveTo(int aLine, int aColumn)
            {
                if (aLine < 1 || aLine > lines.Length || aColumn < 1 || aColumn > lines[aLine - 1].Length + 1)
                {
                    throw new ArgumentException($"line {aLine}, column {aColumn} is not in the document");
                }
                return Say($"caret at line {aLine}, column {aColumn}");
            }
            return Make<TextSelection>(new Dictionary<string, Member>
            {
                ["MoveToAbsoluteOffset"] = a =>
                {
                    int line = 1;
                    int column = (int)a[0];
                    while (line < lines.Length && column > lines[line - 1].Length + 1)
                    {
                        column -= lines[line - 1].Length + 1;
                        line++;
                    }
                    return MoveTo(line, column);
                },
            });
        }
    }
}

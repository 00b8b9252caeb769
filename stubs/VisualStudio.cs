// Stand-in for the running Visual Studio, compiled in only off Windows, where there is no IDE to
// attach to. It is not Visual Studio: it gives just the EnvDTE members that Program calls, through
// Castle DynamicProxy, works on real files and prints what the IDE would show, marked "[Visual Studio]".
using Castle.DynamicProxy;
using EnvDTE;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VSControl
{
    // Shadows System.Runtime.InteropServices.Marshal for Program, which so attaches to the stand-in.
    static class Marshal
    {
        /// <summary>
        /// The progID is ignored and each call builds a new IDE with its own state, whereas the
        /// real Marshal.GetActiveObject returns the one running instance registered under that
        /// ProgID and throws when none is running.
        /// </summary>
        public static object GetActiveObject(string progID)
        {
            return VisualStudioStandIn.Ide.Start();
        }
    }
}

namespace VisualStudioStandIn
{
    using Member = Func<object[], object?>;

    // One stand-in object's members by name; it answers each call with the called member.
    sealed class Members : Dictionary<string, Member>, IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            // Any member not listed here throws NotImplementedException, whereas the real EnvDTE
            // objects implement every member of their interfaces.
            if (!TryGetValue(invocation.Method.Name, out Member? member))
            {
                throw new NotImplementedException("not in the Visual Studio stand-in: " + invocation.Method.Name);
            }
            invocation.ReturnValue = member(invocation.Arguments);
        }
    }

    static class Ide
    {
        private static readonly ProxyGenerator generator = new ProxyGenerator();

        private static T Make<T>(Members members, params Type[] alsoImplements)
        {
            return (T)generator.CreateInterfaceProxyWithoutTarget(typeof(T), alsoImplements, members);
        }

        private static T Collection<T>(IEnumerable<object> items)
        {
            return Make<T>(new Members { ["GetEnumerator"] = _ => items.GetEnumerator() });
        }

        private static object? Say(string what)
        {
            Console.WriteLine("[Visual Studio] " + what);
            return null;
        }

        // The IDE with its main window; the open solution is the current folder.
        public static DTE Start()
        {
            Document? activeDocument = null;
            var openedHandlers = new List<_dispDocumentEvents_DocumentOpenedEventHandler>();
            Window mainWindow = Make<Window>(new Members
            {
                ["set_Visible"] = a => Say("main window " + ((bool)a[0] ? "shown" : "hidden")),
                ["Activate"] = _ => Say("main window activated"),
            });
            ItemOperations itemOperations = Make<ItemOperations>(new Members
            {
                ["OpenFile"] = a =>
                {
                    Document document = activeDocument = Open((string)a[0]);
                    foreach (var handler in openedHandlers)
                    {
                        // As in the IDE, a failing event handler does not fail OpenFile.
                        try { handler(document); }
                        catch (Exception ex) { Say("DocumentOpened handler failed: " + ex.GetType().Name + ": " + ex.Message); }
                    }
                    return Make<Window>(new Members { ["get_Document"] = _ => document });
                },
            });
            DocumentEvents documentEvents = Make<DocumentEvents>(new Members
            {
                ["add_DocumentOpened"] = a => { openedHandlers.Add((_dispDocumentEvents_DocumentOpenedEventHandler)a[0]); return null; },
            });
            Events events = Make<Events>(new Members { ["get_DocumentEvents"] = _ => documentEvents });
            // get_Solution builds a new Solution on every call, and its projects are the
            // subfolders of the current directory, read again each time, not the projects of a
            // loaded solution file.
            return Make<DTE>(new Members
            {
                ["get_ItemOperations"] = _ => itemOperations,
                ["get_MainWindow"] = _ => mainWindow,
                ["get_ActiveDocument"] = _ => activeDocument,
                ["get_Events"] = _ => events,
                ["get_Solution"] = _ => Make<Solution>(new Members
                {
                    ["get_Projects"] = _ => Collection<Projects>(Directory.GetDirectories(".").Select(Project)),
                }, typeof(EnvDTE80.Solution2)),
            });
        }

        // A folder of the solution: its folders are filters holding their files, as in a C++ project.
        private static Project Project(string aFolder)
        {
            return Make<Project>(new Members
            {
                ["get_Name"] = _ => Path.GetFileName(aFolder),
                ["get_ProjectItems"] = _ => ItemsIn(aFolder),
            });
        }

        private static ProjectItems ItemsIn(string aFolder)
        {
            return Collection<ProjectItems>(Directory.Exists(aFolder) ? Directory.GetFileSystemEntries(aFolder).Select(Item) : new object[0]);
        }

        private static object Item(string aPath)
        {
            return Make<ProjectItem>(new Members
            {
                ["get_Name"] = _ => Path.GetFileName(aPath),
                ["get_ProjectItems"] = _ => ItemsIn(aPath),
                ["get_FileCodeModel"] = _ => File.Exists(aPath) ? Make<FileCodeModel>(new Members { ["get_CodeElements"] = _ => CodeModel(Read(aPath)) }) : null,
            });
        }

        // The code model read from a file's text: namespaces, classes and structs hold what stands
        // inside their braces, a name directly followed by "(" is a function; comments and other
        // braces are passed over.
        private static CodeElements CodeModel(string aText)
        {
            string text = Regex.Replace(aText, @"//[^\n]*|/\*[\s\S]*?\*/", comment => Regex.Replace(comment.Value, @"[^\n]", " "));
            // The code model comes from a regular expression, not from the IDE's language-aware
            // parser. A name directly followed by "(" at namespace or class level counts as a
            // function even when it is a call in an initializer, and a name with a space before
            // "(" is missed.
            var tokens = Regex.Matches(text, @"(?<scope>namespace|class|struct)\s+(?<name>\w+)[^{};]*\{|(?<name>\w+)\(|[{}]").Cast<Match>().GetEnumerator();
            object Element(vsCMElement aKind, Group aName, List<object> aMembers, params Type[] alsoImplements)
            {
                string before = text.Substring(0, aName.Index);
                TextPoint start = Make<TextPoint>(new Members
                {
                    ["get_Line"] = _ => before.Split('\n').Length,
                    ["get_LineCharOffset"] = _ => before.Length - before.LastIndexOf('\n'),
                });
                return Make<CodeElement>(new Members
                {
                    ["get_Kind"] = _ => aKind,
                    ["get_Name"] = _ => aName.Value,
                    ["get_StartPoint"] = _ => start,
                    ["get_Members"] = _ => Collection<CodeElements>(aMembers),
                }, alsoImplements);
            }
            List<object> Elements()
            {
                var found = new List<object>();
                int depth = 0;
                while (tokens.MoveNext() && (depth > 0 || tokens.Current.Value != "}"))
                {
                    Match token = tokens.Current;
                    string scope = token.Groups["scope"].Value;
                    if (depth > 0 || token.Value == "{")
                    {
                        depth += token.Value.EndsWith("{") ? 1 : token.Value == "}" ? -1 : 0;
                    }
                    else if (scope == "")
                    {
                        found.Add(Element(vsCMElement.vsCMElementFunction, token.Groups["name"], new List<object>()));
                    }
                    else
                    {
                        var (kind, type) = scope == "namespace" ? (vsCMElement.vsCMElementNamespace, typeof(CodeNamespace))
                            : scope == "class" ? (vsCMElement.vsCMElementClass, typeof(CodeClass)) : (vsCMElement.vsCMElementStruct, typeof(CodeStruct));
                        found.Add(Element(kind, token.Groups["name"], Elements(), type));
                    }
                }
                return found;
            }
            return Collection<CodeElements>(Elements());
        }

        private static string Read(string aPath)
        {
            return File.ReadAllText(aPath).Replace("\r\n", "\n");
        }

        private static Document Open(string aPath)
        {
            string fullName = Path.GetFullPath(aPath);
            // A missing file fails here, as it does in the IDE.
            string[] lines = Read(fullName).Split('\n');
            Say("opened " + fullName);
            TextSelection selection = Selection(lines);
            return Make<Document>(new Members
            {
                ["get_FullName"] = _ => fullName,
                ["get_Selection"] = _ => selection,
            });
        }

        // The caret of a document; lines and columns count from 1, a line break counts as one character.
        private static TextSelection Selection(string[] lines)
        {
            int caretLine = 1;
            object? MoveTo(int aLine, int aColumn)
            {
                if (aLine < 1 || aLine > lines.Length || aColumn < 1 || aColumn > lines[aLine - 1].Length + 1)
                {
                    throw new ArgumentException($"line {aLine}, column {aColumn} is not in the document");
                }
                caretLine = aLine;
                return Say($"caret at line {aLine}, column {aColumn}");
            }
            return Make<TextSelection>(new Members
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
                ["MoveToLineAndOffset"] = a => MoveTo((int)a[0], (int)a[1]),
                ["SelectLine"] = _ => Say($"selected line {caretLine}: {lines[caretLine - 1]}"),
            });
        }
    }
}

/*
 * Attaches to an already running Visual Studio through COM, opens the source file named on the
 * command line and moves the caret to the given character offset. Main parses the path and offset,
 * stores them in a Program and calls locateOperation. locateOperation looks up the header project
 * item and subscribes to DocumentOpened before opening the file. The handler then searches that
 * header's code model for the function named in myOperationName and selects the line where it
 * starts in the active document. Any failure inside locateOperation is printed, and the program
 * waits for a key before exiting.
 */
using EnvDTE;
using System;
using System.Runtime.InteropServices;

namespace VSControl
{
    class Program
    {
        /// <summary>
        /// Opens a document in the running Visual Studio instance and moves the cursor to the given offset.
        /// </summary>
        /// <param name="args">absolutePath to the Document, followed by the Offset of the Marked position</param>
        static void Main(string[] args)
        {
            // Fewer than two arguments prints the count and exits; arguments past the second are
            // ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("wrong args count: "+ args.Length);
                return;
            }
            string filePath = args[0];
            // A non-numeric offset throws here, before the try block in locateOperation, so it
            // ends the program.
            int offset = int.Parse(args[1]);
            Program p = new Program(filePath, offset);
            p.locateOperation();
        }
        #region members
        /// <summary>
        /// myOperationName is set only here, while the constructor always overwrites the source
        /// path and offset defaults.
        /// </summary>
        private string myOperationName = "getIOPoint";
        private string mySourcepath = @"J:\USM44\GeneratedProjects\SimulatorCalvabex325\SimulatorCalvabex325App\UMSDaisy\DefaultConfig\CDaisyDrive.cpp";
        private int myOffset = 109;
        private EnvDTE.DTE? myDte;
        /// <summary>
        /// Keeping DocumentEvents in a field keeps the event source referenced for as long as this
        /// Program lives, which the DocumentOpened subscription depends on.
        /// </summary>
        private EnvDTE.DocumentEvents? myDocumentEvents;
        private EnvDTE.ProjectItem? headerNameItem;
        private EnvDTE.ProjectItem? sourceNameItem;
        #endregion
        #region constructor
        private Program(string aSourcePath, int aOffset)
        {
            mySourcepath = aSourcePath;
            myOffset = aOffset;
        }
        #endregion

        private void locateOperation()
        {
            string solutionName = "SimulatorCalvabex325AppWorkspace.sln";
            string namespaceName = "IOPI";
            string className = "IIOPointMGR";
            // With className "IIOPointMGR" this yields "IIOPointMGR.h", and the next line gives
            // "IIOPointMGR.cpp".
            string headername = $"{className}.h";
            string sourceName = $"{className}.cpp";
            try
            {
                // Get an instance of the currently running Visual Studio IDE.
                myDte = (EnvDTE.DTE)Marshal.GetActiveObject("VisualStudio.DTE");
                // The header and the handler are set before the file is opened, so the handler runs for it.
                headerNameItem = getProjectItem(headername, (EnvDTE80.Solution2)myDte.Solution, namespaceName);
                myDocumentEvents = myDte.Events.DocumentEvents;
                myDocumentEvents.DocumentOpened += DocumentEvents_DocumentOpened;

                #pragma warning disable CS8602 // Dereference of a possibly null reference.
                // vsViewKindPrimary opens the file in its default view and returns the window that
                // hosts it.
                Window window = myDte.ItemOperations.OpenFile(mySourcepath, EnvDTE.Constants.vsViewKindPrimary);
                #pragma warning restore CS8602 // Dereference of a possibly null reference.

                // Hole das aktuell aktive Dokument
                Document doc = window.Document;
                // Show Window
                myDte.MainWindow.Visible = true;
                // Making the main window visible and activating it brings the IDE to the front, so
                // the caret move is visible.
                myDte.MainWindow.Activate();
                // Get Selection
                TextSelection? textSelection = (TextSelection)doc.Selection;
                if (textSelection == null)
                {
                    Console.WriteLine("SelectionError");
                }
                #pragma warning disable CS8602 // Dereference of a possibly null reference.
                // Passing false moves the insertion point without extending the selection from its
                // old position.
                textSelection.MoveToAbsoluteOffset(myOffset, false);
                #pragma warning restore CS8602 // Dereference of a possibly null reference.
            }
            catch (Exception ex)
            {
                // A missing Visual Studio instance makes GetActiveObject throw, and that case is
                // reported here as well.
                Console.WriteLine("Fehler beim Zugriff auf die vorhandene Visual Studio-Instanz: " + ex.Message);
            }
            // Waiting for a key keeps the console output readable before the process exits.
            Console.WriteLine("Drücken Sie eine beliebige Taste zum Beenden...");
            Console.ReadKey();
        }
        /// <summary>
        /// Gets an operation by its name.
        /// </summary>
        /// <param name="codeElements">list of elements to be examined</param>
        /// <param name="methodName">the name of the operation</param>
        /// <returns>element corresponding to the name</returns>
        private EnvDTE.CodeElement? GetMethodByName(EnvDTE.CodeElements codeElements, string methodName)
        {
            // This is a depth-first search in document order, so the first function with a
            // matching name wins, even when overloads share that name.
            foreach (EnvDTE.CodeElement element in codeElements)
            {
                if (element.Kind == vsCMElement.vsCMElementFunction && element.Name == methodName)
                {
                    return element;
                }
                else if (element.Kind == vsCMElement.vsCMElementNamespace)
                {
                    // Only namespaces and classes are searched recursively; other container kinds
                    // are skipped.
                    EnvDTE.CodeNamespace codeNamespace = (EnvDTE.CodeNamespace)element;
                    var result = GetMethodByName(codeNamespace.Members, methodName);
                    if (result != null)
                        return result;
                }
                else if (element.Kind == vsCMElement.vsCMElementClass)
                {
                    EnvDTE.CodeClass codeClass = (EnvDTE.CodeClass)element;
                    var result = GetMethodByName(codeClass.Members, methodName);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }
        /// <summary>
        /// The project is matched by its name against aNameSpace, and files are looked for only one
        /// folder level below the project root, so files directly at the root are not found.
        /// </summary>
        private EnvDTE.ProjectItem getProjectItem(string aFileName, EnvDTE80.Solution2 aSolution, string aNameSpace)
        {
            // get Project
            foreach (EnvDTE.Project project in aSolution.Projects)
            {
                if (project.Name == aNameSpace)
                {
                    foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                    {
                        // get souce files
                        foreach (EnvDTE.ProjectItem projectFile in item.ProjectItems)
                        {
                            if (projectFile.Name == aFileName)
                            {
                                return projectFile;
                            }
                        }
                    }
                    // The search stops after the first project with a matching name, whether or
                    // not the file was found in it.
                    break;
                }
            }
                return null;
        }

        /// <summary>
        /// This runs for every document opened while subscribed, not only for the requested source
        /// file.
        /// </summary>
        private void DocumentEvents_DocumentOpened(EnvDTE.Document document)
        {
            string documentName = document.FullName;
            Console.WriteLine("Dokument geöffnet: " + documentName);

            // The function is searched in the header's code model rather than in the opened
            // document.
            EnvDTE.CodeElement? prototypeElement = GetMethodByName(headerNameItem.FileCodeModel.CodeElements, myOperationName);
            if (prototypeElement != null)
            {
                EnvDTE.TextPoint startPoint = prototypeElement.StartPoint;
                #pragma warning disable CS8602 // Dereference of a possibly null reference.
                EnvDTE.TextSelection textSelection = (EnvDTE.TextSelection)myDte.ActiveDocument.Selection;
                #pragma warning restore CS8602 // Dereference of a possibly null reference.
                // The caret goes to the function's starting line and column, and then the whole
                // line is selected.
                textSelection.MoveToLineAndOffset(startPoint.Line, startPoint.LineCharOffset);
                textSelection.SelectLine();
            }
            else
            {
                // When no function matches, only a message is printed and the selection stays
                // where it was.
                Console.WriteLine("Could not find Operation " + myOperationName);
            }

        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Exports the document open in Photoshop or Illustrator as a PNG, through their automation
    /// objects, and uploads it. With neither running or no document open nothing is uploaded.
    /// </summary>
    public class CaptureApplicationManager : IMessageListener
    {
        public string[] ListenTo { get; set; }

        /// <summary>
        /// Photoshop is tried first.
        /// </summary>
        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name != JSMessageNames.CaptureCurrentApp)
                return;

            string path = ExportPhotoshopDocument() ?? ExportIllustratorDocument();

            if (path == null)
            {
                JSLog.Log("Capture current app: no open Photoshop or Illustrator document", JSLog.LogType.Info);
                return;
            }

            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>
            {
                { "File", path },
                { "Delete", true }
            }));
        }

        private static string ExportPhotoshopDocument()
        {
            try
            {
                dynamic application = Marshal.GetActiveObject("Photoshop.Application");
                Photoshop.Document document = application.ActiveDocument;
                string path = GetExportPath(document.Name);
                dynamic options = Activator.CreateInstance(Type.GetTypeFromProgID("Photoshop.PNGSaveOptions"));
                // As a copy: the open document keeps its own file and format.
                document.SaveAs(path, options, true);
                return path;
            }
            catch (Exception e)
            {
                JSLog.Log("Capture current app: Photoshop: " + e.Message, JSLog.LogType.Info);
                return null;
            }
        }

        private static string ExportIllustratorDocument()
        {
            try
            {
                dynamic application = Marshal.GetActiveObject("Illustrator.Application");
                Illustrator.Document document = application.ActiveDocument;
                string path = GetExportPath(document.Name);
                document.Export(path, Illustrator.AiExportType.aiPNG24);
                return path;
            }
            catch (Exception e)
            {
                JSLog.Log("Capture current app: Illustrator: " + e.Message, JSLog.LogType.Info);
                return null;
            }
        }

        /// <summary>
        /// A PNG in the temp folder named after the document, e.g. "poster.psd" gives "poster.png".
        /// </summary>
        private static string GetExportPath(string documentName)
        {
            return Path.Combine(JSPaths.GetTempFolder(), Path.GetFileNameWithoutExtension(documentName) + ".png");
        }
    }
}

using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;

namespace Raven.WebChat.Launcher
{
    /// <summary>
    /// A minimal component that can be dropped on the canvas to
    /// open the Raven chat window.
    /// </summary>
    public sealed class RavenLauncher : GH_Component
    {
        /// <summary>
        /// Sits in the obscure Params/Util slot; the component only exists to trigger the chat
        /// window and removes itself once placed.
        /// </summary>
        public RavenLauncher()
          : base("Raven",
                 "Raven",
                 "Launch the Raven chat window.",
                 "Params",
                 "Util")
        {
        }

        public override IEnumerable<string> Keywords => new[] { "raven", "assistant", "ai", "chatgpt", "openai", "ia", "bird" };

        /// <summary>
        /// Obscure exposure keeps it out of the main toolbar while leaving it reachable through
        /// search and the keywords above.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.obscure;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No input parameters
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No output parameters
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // No output or solution logic required
        }

        /// <summary>
        /// Runs whenever the component lands in a document, including when a file that contains it
        /// is opened, so every placement opens the chat once.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Open the Raven window on the UI thread
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // Wrapped so a failed launch is logged to the command line instead of throwing
                    // inside the UI-thread callback.
                    ChatLauncher.RequestLaunch();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(ex.ToString());
                }
            }));

            // Schedule removal of this helper component to avoid lingering on the canvas.
            document?.ScheduleSolution(1, d =>
            {
                // Removal waits for a scheduled solution because the document is still adding this
                // object; removing it inside AddedToDocument would alter the document mid-insert.
                d.RemoveObject(this, true);
            });
        }

        protected override System.Drawing.Bitmap Icon => Resources.IconResources.Raven24x24;

        public override Guid ComponentGuid => new Guid("5D5D2A0E-1C10-4C3B-B9E7-6F8A2C8E4D5E");
    }
}

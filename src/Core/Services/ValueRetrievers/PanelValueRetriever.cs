/*
 * Serializes a Grasshopper panel's typed text together with its multiline display setting. It
 * returns an empty object when the text is the panel's default placeholder, and it throws for any
 * object that is not a panel.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    public class PanelValueRetriever : IValueRetriever
    {
        public bool CanHandle(IGH_DocumentObject component)
        {
            return component is GH_Panel;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            if (component is GH_Panel ghPanel)
            {
                string userText = ghPanel.UserText;

                // Remove the "Double click to edit panel content…" placeholder
                if (userText == "Double click to edit panel content…")
                {
                    return new JObject();
                }
                else
                {
                    return new JObject
                    {
                        ["UserText"] = userText,
                        ["Properties"] = new JObject
                        {
                            ["Multiline"] = ghPanel.Properties.Multiline
                        }
                    };
                }
            }
            else
            {
                // Unlike the point retriever, this throws instead of returning an empty object, so
                // callers must check CanHandle first.
                throw new ArgumentException("Component is not a GH_Panel. This should have been caught by CanHandle.", nameof(component));
            }
        }
    }
}

using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using System;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Handles setting values on GH_Panel objects directly (not on child parameters).
    /// GH_Panel is a single object that contains a value, similar to Params.
    /// </summary>
    public class PanelValueSetter : IValueSetter
    {
        /// <summary>
        /// Determines whether this setter can handle the given object and value.
        /// </summary>
        /// <param name="obj">The document object to check.</param>
        /// <param name="value">The value being assigned.</param>
        /// <param name="targetParameterName">Must be null or whitespace for GH_Panel (no parameter-level targeting).</param>
        /// <returns>True if the object is a GH_Panel with no targetParameterName, false otherwise.</returns>
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // Only handle GH_Panel objects when targetParameterName is null/empty
            return string.IsNullOrEmpty(targetParameterName) && 
                   obj is GH_Panel && 
                   (value is JObject || value != null);
        }
        
        /// <summary>
        /// Attempts to set the value on a GH_Panel object.
        /// </summary>
        /// <param name="obj">The document object to modify.</param>
        /// <param name="value">The value to set (string, number, or JObject with "UserText" property).</param>
        /// <param name="doc">The Grasshopper document.</param>
        /// <param name="targetParameterName">Must be null or whitespace for GH_Panel (no parameter-level targeting).</param>
        /// <returns>True if the value was set successfully, false otherwise.</returns>
        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (!(obj is GH_Panel panel))
            {
                // Returning false rather than throwing lets the caller try the next setter in
                // turn.
                return false; // Not a panel, delegate to other setters
            }
            
            if (!string.IsNullOrEmpty(targetParameterName))
            {
                return false; // Panels don't have parameters, delegate to other setters
            }
            
            try
            {
                bool valueSet = false;
                
                // Handle JObject format: { "UserText": "7", "Multiline": true }
                if (value is JObject jObj)
                {
                    // A "UserText" key of any casing counts; a missing key or a JSON null leaves
                    // valueSet false, so nothing is written, resized or expired and the method
                    // returns false.
                    if (jObj.TryGetValue("UserText", StringComparison.OrdinalIgnoreCase, out JToken? userTextToken) && userTextToken.Type != JTokenType.Null)
                    {
                        // For a string token ToString yields the bare text; for numbers, booleans
                        // or nested objects it yields their JSON form, so 7 becomes "7" and an
                        // object becomes its serialized text.
                        panel.UserText = userTextToken.ToString() ?? string.Empty;
                        valueSet = true;
                        
                        // Always switch multiline off when UserText is set
                        panel.Properties.Multiline = false;
                    }
                }
                else if (value != null)
                {
                    // Direct string/number value
                    panel.UserText = value.ToString() ?? string.Empty;
                    // Any non-JObject value is written as its ToString form, so 3.5 becomes "3.5";
                    // a JObject without usable UserText never reaches this branch.
                    valueSet = true;
                }
                else
                {
                    // Null value - clear UserText
                    panel.UserText = string.Empty;
                    // CanHandle rejects null, so this branch only runs when TrySetValue is called
                    // directly with a null value.
                    valueSet = true;
                }
                
                // Resizing and expiring only after a write keeps an ignored JObject from moving or
                // recomputing the panel.
                if (valueSet)
                {
                    // Always auto-size the panel based on content
                    AutoSizePanel(panel);
                    
                    // Expire the solution so the updated panel value is recomputed
                    panel.ExpireSolution(true);
                }
                
                return valueSet;
            }
            catch (Exception ex)
            {
                // Any failure while writing or resizing is logged and reported as false, so the
                // caller sees the panel as unchanged rather than getting an exception.
                Log.Error($"PanelValueSetter: Exception setting value for panel '{panel.NickName}': {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Automatically resizes a GH_Panel based on its content.
        /// </summary>
        /// <param name="panel">The panel to resize.</param>
        private static void AutoSizePanel(GH_Panel panel)
        {
            // Ensure attributes are created; existing ones are kept, so the panel keeps its place
            if (panel.Attributes == null) panel.CreateAttributes();
            
            // Get the font used by the panel
            System.Drawing.Font font;
            // Building the font from central settings can throw; the catch falls back to the
            // standard font so measuring still works.
            try
            {
                font = new System.Drawing.Font(
                    Grasshopper.CentralSettings.PanelDefaultFontFamily,
                    Grasshopper.CentralSettings.PanelDefaultFontSize);
            }
            catch
            {
                // Fallback to standard font if settings are unavailable
                font = Grasshopper.Kernel.GH_FontServer.Standard;
            }
            
            string text = panel.UserText ?? string.Empty;
            
            // Measure text size
            var singleLineSize = Grasshopper.Kernel.GH_FontServer.MeasureString(text, font);
            
            System.Drawing.SizeF bounds;
            // Text wider than 100 pixels on one line is re-measured wrapped at 100, so long text
            // grows downward instead of sideways.
            if (singleLineSize.Width > 100.0f)
            {
                // Wrap text at 100 pixels
                var multiLineSize = Grasshopper.Kernel.GH_FontServer.MeasureString(text, font, 100.0f);
                // Padding adds 16 to width and 14 to height; a wrapped measure of 98 by 60 gives
                // bounds of 114 by 74.
                bounds = new System.Drawing.SizeF(multiLineSize.Width + 16.0f, multiLineSize.Height + 14.0f);
            }
            else
            {
                // Use single line size plus padding
                bounds = new System.Drawing.SizeF(singleLineSize.Width + 16.0f, singleLineSize.Height + 14.0f);
            }

            // The font made here is released; the shared standard font is not
            if (font != Grasshopper.Kernel.GH_FontServer.Standard) font.Dispose();
            
            // Apply minimum size constraints
            float minWidth = 40.0f;
            // The minimum keeps empty or very short text clickable: an empty string measuring 0 by
            // 0 becomes 16 by 14 after padding and then 40 by 30.
            float minHeight = 30.0f;
            
            float finalWidth = Math.Max(bounds.Width, minWidth);
            float finalHeight = Math.Max(bounds.Height, minHeight);
            
            // Use panel's attributes bounds and preserve existing location
            var location = panel.Attributes.Bounds.Location;
            // Only the size changes; the top-left corner stays where it was, so the panel does not
            // jump on the canvas.
            panel.Attributes.Bounds = new System.Drawing.RectangleF(location, new System.Drawing.SizeF(finalWidth, finalHeight));
            
            // Expire layout to ensure changes are reflected
            panel.Attributes.ExpireLayout();
        }
    }
}

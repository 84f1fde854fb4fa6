// Stand-in for the host's input objects: number slider, panel, boolean toggle, colour swatch, relay, scribble.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>The range, precision and value of a number slider.</summary>
    public class GH_Slider
    {
        private decimal _value;
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public int DecimalPlaces { get; set; } = 3;

        public decimal Value
        {
            get => _value;
            set => _value = Math.Round(Math.Max(Math.Min(Minimum, Maximum), Math.Min(Math.Max(Minimum, Maximum), value)), Math.Max(0, Math.Min(28, DecimalPlaces)));
        }
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input")
        {
            Slider.Value = 0.25m;
        }

        public override Guid ComponentGuid => new Guid("367d02b3-72c5-4c3f-9fdf-89acce01969c");
        public GH_Slider Slider { get; } = new GH_Slider();
        public decimal CurrentValue => Slider.Value;

        public bool SetSliderValue(decimal value)
        {
            Slider.Value = value;
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            return Slider.Value == value;
        }

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            ((GH_Attributes)Attributes).FixedSize = new SizeF(200, 20);
        }

        protected override void CollectLocalData() => m_data.Append(new GH_Number((double)CurrentValue), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Minimum", Slider.Minimum.ToString(CultureInfo.InvariantCulture));
            writer.SetString("Maximum", Slider.Maximum.ToString(CultureInfo.InvariantCulture));
            writer.SetInt32("DecimalPlaces", Slider.DecimalPlaces);
            writer.SetString("Value", Slider.Value.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Slider.Minimum = decimal.Parse(reader.GetString("Minimum"), CultureInfo.InvariantCulture);
            Slider.Maximum = decimal.Parse(reader.GetString("Maximum"), CultureInfo.InvariantCulture);
            Slider.DecimalPlaces = reader.GetInt32("DecimalPlaces");
            Slider.Value = decimal.Parse(reader.GetString("Value"), CultureInfo.InvariantCulture);
            return true;
        }
    }

    public class GH_PanelProperties
    {
        public bool Multiline { get; set; } = true;
        public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
    }

    /// <summary>Shows incoming data, or supplies its own text: one item, or one item per line when not multiline.</summary>
    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("7597be22-8937-45a9-aba3-f7b3ee236788");
        public string UserText { get; set; } = "Double click to edit panel content…";
        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();

        public override void CreateAttributes()
        {
            var old = Attributes as GH_Attributes;
            base.CreateAttributes();
            ((GH_Attributes)Attributes).FixedSize = old?.FixedSize ?? new SizeF(160, 100);
        }

        protected override void CollectLocalData()
        {
            var text = UserText ?? "";
            var items = Properties.Multiline ? new[] { text } : text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var item in items) m_data.Append(new GH_String(item), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", UserText ?? "");
            writer.SetBoolean("Multiline", Properties.Multiline);
            writer.SetInt32("Colour", Properties.Colour.ToArgb());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            UserText = reader.GetString("UserText");
            Properties.Multiline = reader.GetBoolean("Multiline");
            Properties.Colour = Color.FromArgb(reader.GetInt32("Colour"));
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("7cea6803-e2a7-481c-acd6-b4217fd6ec9b");
        public bool Value { get; set; }

        protected override void CollectLocalData() => m_data.Append(new GH_Boolean(Value), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("ToggleValue", Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Value = reader.GetBoolean("ToggleValue");
            return true;
        }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public GH_ColourSwatch() : base("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("020e0032-27f2-467a-b38a-0d261f09235a");
        public Color SwatchColour { get; set; } = Color.FromArgb(255, 255, 0, 0);

        protected override void CollectLocalData() => m_data.Append(new GH_Colour(SwatchColour), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("SwatchColour", SwatchColour.ToArgb());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            SwatchColour = Color.FromArgb(reader.GetInt32("SwatchColour"));
            return true;
        }
    }

    /// <summary>Passes data along unchanged; used to tidy wires.</summary>
    public class GH_Relay : GH_Param<IGH_Goo>
    {
        public GH_Relay() : base("Relay", "Relay", "A wire relay object", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("0610e4cd-ff19-42af-be73-4e6dec3e53ba");
    }

    /// <summary>Free text drawn on the canvas.</summary>
    public class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("c854c36c-fbeb-4760-85f2-898dcf647fdb");
        public string Text { get; set; } = "Double click to edit scribble text";
        public float FontSize { get; set; } = 25f;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Text", Text ?? "");
            writer.SetDouble("FontSize", FontSize);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Text = reader.GetString("Text");
            FontSize = (float)reader.GetDouble("FontSize");
            return true;
        }
    }
}

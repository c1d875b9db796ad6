// Замена Revit API (хост недоступен): TextNote, TextNoteType, TextNoteOptions — текстовые примечания на виде
using System;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }

    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public partial class TextNoteType : ElementType
    {
        /// <summary>Типоразмер текста (сторона хоста).</summary>
        public TextNoteType(Document document, string name)
            : base(document, name, BuiltInCategory.OST_TextNotes, "Текст")
        {
        }
    }

    public partial class TextNoteOptions : IDisposable
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }

        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public bool KeepRotatedTextReadable { get; set; }
        public double Rotation { get; set; }

        public void Dispose() { }
    }

    /// <summary>Примечание принадлежит виду (OwnerViewId): коллектор по виду находит его только на этом виде.</summary>
    public partial class TextNote : Element
    {
        private string _text;
        private XYZ _coord;
        private HorizontalTextAlignment _horizontalAlignment;
        private VerticalTextAlignment _verticalAlignment;
        private bool _keepRotatedTextReadable;

        /// <summary>Примечание на виде (сторона хоста; код плагина создаёт через TextNote.Create).</summary>
        public TextNote(Document document, ElementId viewId, XYZ coord, string text, ElementId typeId)
            : base(document, BuiltInCategory.OST_TextNotes, string.Empty)
        {
            OwnerViewId = viewId;
            TypeId = typeId;
            _coord = coord;
            _text = text ?? string.Empty;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (document == null || position == null || options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? nameof(document) : position == null ? nameof(position) : nameof(options));
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot host text notes.", nameof(viewId));
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a text note type.", nameof(options));
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.", nameof(text));
            document.CheckModifiable();
            // options.Rotation is not applied in this stub, so the note keeps no angle. In Revit,
            // TextNote.Create rotates the new note by that angle.
            return new TextNote(document, viewId, position, text, options.TypeId)
            {
                _horizontalAlignment = options.HorizontalAlignment,
                _verticalAlignment = options.VerticalAlignment,
                _keepRotatedTextReadable = options.KeepRotatedTextReadable
            };
        }

        public string Text
        {
            get => _text;
            set { Document.CheckModifiable(); _text = value ?? string.Empty; }
        }

        public XYZ Coord
        {
            get => _coord;
            set { Document.CheckModifiable(); _coord = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value)); }
        }

        public HorizontalTextAlignment HorizontalAlignment
        {
            get => _horizontalAlignment;
            set { Document.CheckModifiable(); _horizontalAlignment = value; }
        }

        public VerticalTextAlignment VerticalAlignment
        {
            get => _verticalAlignment;
            set { Document.CheckModifiable(); _verticalAlignment = value; }
        }

        public bool KeepRotatedTextReadable
        {
            get => _keepRotatedTextReadable;
            set { Document.CheckModifiable(); _keepRotatedTextReadable = value; }
        }

        /// <summary>
        /// The box here has no size: it is the single point Coord. Revit's bounding box of a text
        /// note spans the drawn text.
        /// </summary>
        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => _coord == null ? null : BoundingBoxXYZ.FromPoints(new[] { _coord });
    }
}

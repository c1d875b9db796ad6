// Замена Revit API (хост недоступен): View, ViewPlan, ViewSection, View3D — виды с подрезкой и скрытием элементов
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub lists fewer members than Revit's enum, which also has DraftingView, Walkthrough
    /// and Rendering, among others. A view type missing here cannot be represented.
    /// </summary>
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115,
        AreaPlan = 116, Section = 117, Detail = 118,
        Internal = 214,
    }

    /// <summary>
    /// This stub defines only Duplicate. Revit's enum also has WithDetailing and AsDependent.
    /// </summary>
    public enum ViewDuplicateOption { Duplicate = 0 }

    /// <summary>
    /// Вид. Система координат вида — Transform его CropBox: BasisX = RightDirection, BasisY = UpDirection,
    /// BasisZ = ViewDirection (к зрителю), Origin = Origin. Элемент виден на виде (ShowsElement), если он не скрыт
    /// на виде и, при активной подрезке, его габарит пересекает CropBox (для планов — только по X и Y).
    /// </summary>
    public partial class View : Element
    {
        private BoundingBoxXYZ _cropBox;
        private bool _cropBoxActive;
        private int _scale = 100;
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Medium;
        private readonly HashSet<long> _hidden = new HashSet<long>();
        private readonly Dictionary<long, OverrideGraphicSettings> _overrides = new Dictionary<long, OverrideGraphicSettings>();

        /// <summary>Вид с системой координат frame (null — мировая) и подрезкой по нему (сторона хоста).</summary>
        public View(Document document, ViewType viewType, string name, BoundingBoxXYZ frame = null, bool isTemplate = false)
            : base(document, BuiltInCategory.OST_Views, name)
        {
            ViewType = viewType;
            IsTemplate = isTemplate;
            _cropBox = frame?.Copy() ?? new BoundingBoxXYZ();
            AddParameter(BuiltInParameter.VIEW_NAME, StorageType.String, name, true);
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; }
        /// <summary>
        /// This setter has no checks here: it takes any id, needs no open transaction and does not
        /// call IsValidViewTemplate. In Revit, the setter requires a transaction and throws
        /// ArgumentException when the id is not a valid template for this view.
        /// </summary>
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public XYZ Origin => _cropBox.Transform.Origin;
        public XYZ RightDirection => _cropBox.Transform.BasisX;
        public XYZ UpDirection => _cropBox.Transform.BasisY;
        public XYZ ViewDirection => _cropBox.Transform.BasisZ;

        /// <summary>Копия рамки подрезки (в координатах вида, Transform — в модель).</summary>
        public BoundingBoxXYZ CropBox
        {
            get => _cropBox.Copy();
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                Document.CheckModifiable();
                _cropBox = value.Copy();
            }
        }

        public bool CropBoxActive
        {
            get => _cropBoxActive;
            set { Document.CheckModifiable(); _cropBoxActive = value; }
        }

        public int Scale
        {
            get => _scale;
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value));
                Document.CheckModifiable();
                _scale = value;
            }
        }

        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set { Document.CheckModifiable(); _detailLevel = value; }
        }

        /// <summary>Уровень вида (для планов).</summary>
        public Level GenLevel { get; protected internal set; }

        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser && ViewType != ViewType.Internal && ViewType != ViewType.Undefined;

        public void HideElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            Document.CheckModifiable();
            foreach (var id in elementIds)
            {
                var e = Document.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException("One or more of the elements cannot be hidden in the view.", nameof(elementIds));
            }
            foreach (var id in elementIds) _hidden.Add(id.Value);
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            Document.CheckModifiable();
            foreach (var id in elementIds) _hidden.Remove(id.Value);
        }

        /// <summary>Включение подрезки без транзакции (сторона хоста и наследников).</summary>
        protected internal void SetCropActiveCore(bool active) { _cropBoxActive = active; }

        internal bool IsHiddenInView(ElementId id) => id != null && _hidden.Contains(id.Value);

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (elementId == null || overrideGraphicSettings == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(elementId == null ? nameof(elementId) : nameof(overrideGraphicSettings));
            if (Document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.", nameof(elementId));
            Document.CheckModifiable();
            _overrides[elementId.Value] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        /// <summary>Учитывать ли Z при проверке подрезки (у планов подрезка плоская).</summary>
        protected internal virtual bool CropUsesDepth => true;

        /// <summary>Видим ли элемент на этом виде (основа коллектора по виду).</summary>
        protected internal virtual bool ShowsElement(Element element)
        {
            if (!element.IsValidObject || element is View || element is ElementType || element.Category == null) return false;
            if (IsHiddenInView(element.Id)) return false;
            if (element.ViewSpecific) return element.OwnerViewId == Id;
            if (!_cropBoxActive) return true;
            return BoxMeetsCrop(element.get_BoundingBox(null));
        }

        internal bool BoxMeetsCrop(BoundingBoxXYZ box)
        {
            if (box == null) return false;
            var inverse = _cropBox.Transform.Inverse;
            var local = BoundingBoxXYZ.FromPoints(box.GetWorldCorners().Select(inverse.OfPoint));
            const double eps = 1e-9;
            var min = _cropBox.Min; var max = _cropBox.Max;
            var xy = local.Min.X <= max.X + eps && local.Max.X >= min.X - eps && local.Min.Y <= max.Y + eps && local.Max.Y >= min.Y - eps;
            return xy && (!CropUsesDepth || (local.Min.Z <= max.Z + eps && local.Max.Z >= min.Z - eps));
        }

        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => null;

        /// <summary>Подходит ли шаблон: существующий шаблон вида того же типа.</summary>
        public bool IsValidViewTemplate(ElementId templateId) =>
            Document.GetElement(templateId) is View template && template.IsTemplate && template.ViewType == ViewType && template != this;

        /// <summary>Размер вида на бумаге (футы): рамка подрезки в масштабе вида, с центром в начале координат.</summary>
        public virtual BoundingBoxUV Outline
        {
            get
            {
                var w = (_cropBox.Max.X - _cropBox.Min.X) / _scale;
                var h = (_cropBox.Max.Y - _cropBox.Min.Y) / _scale;
                return new BoundingBoxUV(-w / 2, -h / 2, w / 2, h / 2);
            }
        }

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) => !IsTemplate && CanDuplicate(duplicateOption);

        /// <summary>Копия вида (наследник решает, какие варианты копирования допустимы).</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            Document.CheckModifiable();
            return DuplicateCore(duplicateOption).Id;
        }

        /// <summary>
        /// The base class allows no duplication in this stub, so a view can be duplicated only if
        /// its class overrides this method, as ViewSchedule does for ViewDuplicateOption.Duplicate.
        /// In Revit, plans, sections and 3D views also accept ViewDuplicateOption.Duplicate.
        /// </summary>
        protected internal virtual bool CanDuplicate(ViewDuplicateOption duplicateOption) => false;

        protected internal virtual View DuplicateCore(ViewDuplicateOption duplicateOption) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated.");

        /// <summary>Имя копии, как у Revit: «Имя Копия 1», «Имя Копия 2»…</summary>
        protected internal string DuplicateName()
        {
            var names = new HashSet<string>(Document.AllElements.OfType<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            var i = 1;
            while (names.Contains(Name + " Копия " + i)) i++;
            return Name + " Копия " + i;
        }
    }

    public partial class ViewPlan : View
    {
        /// <summary>План уровня (сторона хоста). Подрезка по умолчанию выключена.</summary>
        public ViewPlan(Document document, string name, Level level, ViewType viewType = ViewType.FloorPlan, bool isTemplate = false)
            : base(document, viewType, name, null, isTemplate)
        {
            GenLevel = level;
            LevelId = level?.Id ?? ElementId.InvalidElementId;
        }

        protected internal override bool CropUsesDepth => false;
    }

    public partial class ViewSection : View
    {
        /// <summary>Разрез по рамке sectionBox (как ViewSection.CreateSection): подрезка включена.</summary>
        public ViewSection(Document document, string name, BoundingBoxXYZ sectionBox, ViewType viewType = ViewType.Section, bool isTemplate = false)
            : base(document, viewType, name, sectionBox, isTemplate)
        {
            SetCropActiveCore(true);
        }

        /// <summary>
        /// Разрез, объём которого — sectionBox (BasisZ — направление взгляда к зрителю, BasisY — вверх); подрезка и дальняя
        /// граница включены. Имя — «Разрез N», первое свободное.
        /// </summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (viewFamilyTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(viewFamilyTypeId));
            if (sectionBox == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(sectionBox));
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Section)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The ViewFamilyType must be a Section ViewFamily.", nameof(viewFamilyTypeId));
            var t = sectionBox.Transform;
            const double eps = 1e-9;
            if (Math.Abs(t.BasisX.GetLength() - 1) > eps || Math.Abs(t.BasisY.GetLength() - 1) > eps || Math.Abs(t.BasisZ.GetLength() - 1) > eps ||
                Math.Abs(t.BasisX.DotProduct(t.BasisY)) > eps || Math.Abs(t.BasisY.DotProduct(t.BasisZ)) > eps || Math.Abs(t.BasisZ.DotProduct(t.BasisX)) > eps)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The basis vectors of sectionBox must be unit length and orthonormal.", nameof(sectionBox));
            if (sectionBox.Max.Z - sectionBox.Min.Z < 1.0 / 304.8 || sectionBox.Max.X <= sectionBox.Min.X || sectionBox.Max.Y <= sectionBox.Min.Y)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The near and far bound offsets cannot be reversed or too close to each other.", nameof(sectionBox));
            document.CheckModifiable();

            var names = new HashSet<string>(document.AllElements.OfType<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            var n = 1;
            while (names.Contains("Разрез " + n)) n++;
            return new ViewSection(document, "Разрез " + n, sectionBox) { TypeId = viewFamilyTypeId };
        }
    }

    public partial class View3D : View
    {
        private BoundingBoxXYZ _sectionBox;
        private bool _sectionBoxActive;

        /// <summary>3D-вид (сторона хоста); frame задаёт направление взгляда.</summary>
        public View3D(Document document, string name, BoundingBoxXYZ frame = null, bool isPerspective = false, bool isTemplate = false)
            : base(document, ViewType.ThreeD, name, frame, isTemplate)
        {
            IsPerspective = isPerspective;
        }

        public bool IsPerspective { get; }

        protected internal override bool ShowsElement(Element element)
        {
            if (!base.ShowsElement(element)) return false;
            if (!_sectionBoxActive || _sectionBox == null || element.ViewSpecific) return true;
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            var inv = _sectionBox.Transform.Inverse;
            var local = BoundingBoxXYZ.FromPoints(box.GetWorldCorners().Select(inv.OfPoint));
            return local.Min.X <= _sectionBox.Max.X && local.Max.X >= _sectionBox.Min.X && local.Min.Y <= _sectionBox.Max.Y &&
                   local.Max.Y >= _sectionBox.Min.Y && local.Min.Z <= _sectionBox.Max.Z && local.Max.Z >= _sectionBox.Min.Z;
        }
    }
}

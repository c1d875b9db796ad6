// Замена Revit API (хост недоступен): CustomExporter, IExportContext/IExportContext2D и узлы экспорта — обход содержимого вида (не рендер)
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public abstract partial class RenderNode { }

    public partial class ViewNode : RenderNode
    {
        internal ViewNode(View view) { ViewId = view.Id; }
        public ElementId ViewId { get; }
    }

    public partial class ElementNode : RenderNode
    {
        internal ElementNode(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }

    public partial class InstanceNode : RenderNode
    {
        internal InstanceNode(GeometryInstance instance) { _instance = instance; }
        private readonly GeometryInstance _instance;
    }

    public partial class LinkNode : RenderNode { }

    public partial class FaceNode : RenderNode
    {
        private readonly Face _face;
        internal FaceNode(Face face) { _face = face; }
    }

    public partial class FaceEdgeNode : RenderNode
    {
        private readonly Edge _edge;
        internal FaceEdgeNode(Edge edge) { _edge = edge; }
        public Edge GetFaceEdge() => _edge;
    }

    public partial class FaceSilhouetteNode : RenderNode { }

    public partial class CurveNode : RenderNode
    {
        private readonly Curve _curve;
        internal CurveNode(Curve curve) { _curve = curve; }
        public Curve GetCurve() => _curve;
    }

    public partial class PolylineNode : RenderNode
    {
        private readonly PolyLine _polyline;
        internal PolylineNode(PolyLine polyline) { _polyline = polyline; }
        public PolyLine GetPolyline() => _polyline;
    }

    public partial class LineSegment
    {
        public XYZ StartPoint { get; internal set; }
        public XYZ EndPoint { get; internal set; }
    }

    public partial class PolylineSegments
    {
        private readonly List<XYZ> _vertices = new List<XYZ>();
        public IList<XYZ> GetVertices() => _vertices.ToList();
    }

    public partial class TextNode : RenderNode { }
    public partial class PolymeshTopology { }
    public partial class MaterialNode : RenderNode { }
    public partial class RPCNode : RenderNode { }
    public partial class LightNode : RenderNode { }

    /// <summary>
    /// Экспорт вида в контекст. Обходит то, что вид содержит (коллектор по виду): для каждого элемента —
    /// рёбра граней его тел (OnFaceEdge2D), кривые (OnCurve) и полилинии (OnPolyline), экземпляры — вглубь.
    /// Видимость рёбер не вычисляется: это не рендер.
    /// </summary>
    public partial class CustomExporter
    {
        private readonly Document _document;
        private readonly IExportContext _context;

        public CustomExporter(Document document, IExportContext context)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _context = context ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// This stub ignores IncludeGeometricObjects and ShouldStopOnError; Revit reads them during
        /// export.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(view));
            if (!_context.Start()) return;
            var context2D = _context as IExportContext2D;
            if (_context.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
            {
                var options = new Options { View = view, ComputeReferences = true };
                foreach (var element in new FilteredElementCollector(_document, view.Id).WhereElementIsNotElementType().ToList())
                {
                    if (_context.IsCanceled()) break;
                    if (!Export2DIncludingAnnotationObjects && element.Category?.CategoryType == CategoryType.Annotation) continue;
                    var node = new ElementNode(element.Id);
                    var action = context2D != null ? context2D.OnElementBegin2D(node) : _context.OnElementBegin(element.Id);
                    if (action == RenderNodeAction.Proceed)
                    {
                        var geometry = element.get_Geometry(options);
                        if (geometry != null) ExportGeometry(geometry, context2D);
                    }
                    if (context2D != null) context2D.OnElementEnd2D(node); else _context.OnElementEnd(element.Id);
                }
                _context.OnViewEnd(view.Id);
            }
            _context.Finish();
        }

        /// <summary>
        /// Unlike Revit's exporter, this stub never calls OnPolymesh, OnMaterial, OnLight, OnRPC,
        /// OnText, OnLinkBegin or OnPolylineSegments, so a 3D context receives only element,
        /// instance and face begin/end calls without any mesh data.
        /// </summary>
        private void ExportGeometry(IEnumerable<GeometryObject> geometry, IExportContext2D context2D)
        {
            foreach (var obj in geometry)
            {
                switch (obj)
                {
                    case GeometryInstance gi:
                        var instanceNode = new InstanceNode(gi);
                        if (_context.OnInstanceBegin(instanceNode) == RenderNodeAction.Proceed) ExportGeometry(gi.GetInstanceGeometry(), context2D);
                        _context.OnInstanceEnd(instanceNode);
                        break;
                    case GeometryElement ge:
                        ExportGeometry(ge, context2D);
                        break;
                    case Solid solid:
                        foreach (Face face in solid.Faces)
                        {
                            var faceNode = new FaceNode(face);
                            if (_context.OnFaceBegin(faceNode) == RenderNodeAction.Proceed && context2D != null)
                            {
                                // Each edge goes out as one straight segment between its two ends,
                                // even when it is curved, whereas Revit tessellates curved edges
                                // into several segments.
                                foreach (EdgeArray loop in face.EdgeLoops)
                                    foreach (Edge edge in loop)
                                        if (context2D.OnFaceEdge2D(new FaceEdgeNode(edge)) == RenderNodeAction.Proceed)
                                            context2D.OnLineSegment(new LineSegment { StartPoint = edge.Evaluate(0), EndPoint = edge.Evaluate(1) });
                            }
                            _context.OnFaceEnd(faceNode);
                        }
                        break;
                    case Curve curve when context2D != null && curve.IsBound:
                        // A curve is likewise reduced to a single segment between its end points;
                        // Revit sends a tessellation of the curve instead.
                        if (context2D.OnCurve(new CurveNode(curve)) == RenderNodeAction.Proceed)
                            context2D.OnLineSegment(new LineSegment { StartPoint = curve.GetEndPoint(0), EndPoint = curve.GetEndPoint(1) });
                        break;
                    case PolyLine polyLine when context2D != null:
                        // The result of OnPolyline is ignored and no vertices follow, whereas
                        // Revit sends the points through OnPolylineSegments after Proceed.
                        context2D.OnPolyline(new PolylineNode(polyLine));
                        break;
                }
            }
        }
    }
}

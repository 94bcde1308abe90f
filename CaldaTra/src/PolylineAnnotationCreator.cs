/*
 * Builds the polyline-specific part of a polyline markup annotation: interior color, start and end
 * line styles, and the vertices. CreateDefaultImplementation returns a blank library Polyline.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Markups;

namespace CaldaTra;

public class PolylineAnnotationCreator : MarkupAnnotationCreator<Polyline, PolylineAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(PolylineAnnotation polyline,
        Polyline tcPolyline,
        bool isNew)
    {
        throw new NotImplementedException();
    }

    protected override Polyline CreateDefaultImplementation()
    {
        return new Polyline();
    }

    protected override PolylineAnnotation CreateMarkupSpecific(Polyline tcPolyline)
    {
        return new PolylineAnnotation
        {
            InteriorColor = tcPolyline.InteriorColor.ConvertColor(System.Drawing.Color.White),
            StartStyle = tcPolyline.StartStyle.ConvertLineEndStyle(),
            EndStyle = tcPolyline.EndStyle.ConvertLineEndStyle(),
            Vertices = new ValueBasedEqualityList<Position>(tcPolyline.Vertices.ConvertVertices(tcPolyline.Page))
        };
    }
}

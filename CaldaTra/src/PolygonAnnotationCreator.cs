/*
 * Builds the polygon-specific part of a polygon markup annotation: interior color, border effect,
 * its intensity and the vertex list. CreateDefaultImplementation returns a blank library Polygon.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Markups;

namespace CaldaTra;

public class PolygonAnnotationCreator : MarkupAnnotationCreator<Polygon, PolygonAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(PolygonAnnotation polygon,
        Polygon tcPolygon,
        bool isNew)
    {
        throw new NotImplementedException();
    }

    protected override Polygon CreateDefaultImplementation()
    {
        return new Polygon();
    }

    protected override PolygonAnnotation CreateMarkupSpecific(Polygon tcPolygon)
    {
        return new PolygonAnnotation
        {
            InteriorColor = tcPolygon.InteriorColor.ConvertColor(System.Drawing.Color.White),
            BorderEffect = tcPolygon.BorderEffect.ConvertBorderEffect(),
            BorderEffectIntensity = tcPolygon.BorderEffectIntensity,
            Vertices = new ValueBasedEqualityList<Position>(tcPolygon.Vertices.ConvertVertices(tcPolygon.Page))
        };
    }
}

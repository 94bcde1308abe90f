/*
 * Builds the circle-specific part of a circle markup annotation, carrying over its interior color,
 * border effect and border effect intensity. CreateDefaultImplementation returns a blank library
 * Circle.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Markups;

namespace CaldaTra;

public class CircleAnnotationCreator : MarkupAnnotationCreator<Circle, CircleAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(CircleAnnotation circle, Circle tcCircle, bool isNew)
    {
        throw new NotImplementedException();
    }

    protected override Circle CreateDefaultImplementation()
    {
        return new Circle();
    }

    protected override CircleAnnotation CreateMarkupSpecific(Circle tcCircle)
    {
        return new CircleAnnotation
        {
            InteriorColor = tcCircle.InteriorColor.ConvertColor(System.Drawing.Color.White),
            BorderEffect = tcCircle.BorderEffect.ConvertBorderEffect(),
            BorderEffectIntensity = tcCircle.BorderEffectIntensity
        };
    }
}

/*
 * Builds the square-specific part of a square markup annotation, carrying over its interior color,
 * border effect and border effect intensity. CreateDefaultImplementation returns a blank library
 * Square.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Markups;

namespace CaldaTra;

public class SquareAnnotationCreator : MarkupAnnotationCreator<Square, SquareAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(SquareAnnotation square, Square tcSquare, bool isNew)
    {
        throw new NotImplementedException();
    }

    protected override Square CreateDefaultImplementation()
    {
        return new Square();
    }

    protected override SquareAnnotation CreateMarkupSpecific(Square tcSquare)
    {
        return new SquareAnnotation
        {
            InteriorColor = tcSquare.InteriorColor.ConvertColor(System.Drawing.Color.White),
            BorderEffect = tcSquare.BorderEffect.ConvertBorderEffect(),
            BorderEffectIntensity = tcSquare.BorderEffectIntensity
        };
    }
}

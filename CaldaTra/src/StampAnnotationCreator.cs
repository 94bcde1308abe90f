/*
 * Converts a stamp markup annotation into a StampAnnotation by copying its name and translating
 * its appearance. Each library appearance is mapped to the value of the same name in
 * StampAnnotation.StampAnnotationTypes.Appearance. Any value outside that list goes through
 * LogUnknownAndReturnDefault and becomes Unknown. CreateDefaultImplementation builds a Stamp with
 * a null name.
 */
using System;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Markups;

namespace CaldaTra;

public class StampAnnotationCreator : MarkupAnnotationCreator<Stamp, StampAnnotation>
{
    protected override void UpdateMarkupImplementationSpecific(StampAnnotation stamp, Stamp tcStamp, bool isNew)
    {
        throw new NotImplementedException();
    }

    protected override Stamp CreateDefaultImplementation()
    {
        // The cast to string selects the Stamp constructor that takes a string when null is
        // passed.
        return new Stamp((string)null);
    }

    protected override StampAnnotation CreateMarkupSpecific(Stamp tcStamp)
    {
        // Only Name and Appearance are set here.
        return new StampAnnotation
        {
            Name = tcStamp.Name,
            Appearance = tcStamp.Appearance switch
            {
                StampAppearance.Approved => StampAnnotation.StampAnnotationTypes.Appearance.Approved,
                StampAppearance.AsIs => StampAnnotation.StampAnnotationTypes.Appearance.AsIs,
                StampAppearance.Completed => StampAnnotation.StampAnnotationTypes.Appearance.Completed,
                StampAppearance.Confidential => StampAnnotation.StampAnnotationTypes.Appearance.Confidential,
                StampAppearance.Departmental => StampAnnotation.StampAnnotationTypes.Appearance.Departmental,
                StampAppearance.Draft => StampAnnotation.StampAnnotationTypes.Appearance.Draft,
                StampAppearance.Experimental => StampAnnotation.StampAnnotationTypes.Appearance.Experimental,
                StampAppearance.Expired => StampAnnotation.StampAnnotationTypes.Appearance.Expired,
                StampAppearance.Final => StampAnnotation.StampAnnotationTypes.Appearance.Final,
                StampAppearance.ForComment => StampAnnotation.StampAnnotationTypes.Appearance.ForComment,
                StampAppearance.ForPublicRelease => StampAnnotation.StampAnnotationTypes.Appearance.ForPublicRelease,
                StampAppearance.NotApproved => StampAnnotation.StampAnnotationTypes.Appearance.NotApproved,
                StampAppearance.NotForPublicRelease => StampAnnotation.StampAnnotationTypes.Appearance
                    .NotForPublicRelease,
                StampAppearance.Sold => StampAnnotation.StampAnnotationTypes.Appearance.Sold,
                StampAppearance.TopSecret => StampAnnotation.StampAnnotationTypes.Appearance.TopSecret,
                StampAppearance.Unknown => StampAnnotation.StampAnnotationTypes.Appearance.Unknown,
                StampAppearance.Void => StampAnnotation.StampAnnotationTypes.Appearance.Void,
                _ => tcStamp.Appearance.LogUnknownAndReturnDefault(StampAnnotation.StampAnnotationTypes.Appearance.Unknown)
            }
        };
    }
}

using System.Collections.Generic;
using TallComponents.PDF;
using TallComponents.PDF.Annotations;

namespace CaldaTra;

/// <summary>
/// Converts one kind of library annotation to its viewer record and back. The annotation IDs come
/// from the document's ID provider.
/// </summary>
public abstract class AnnotationCreator
{
    public AnnotationIDProvider IDProvider { get; set; }

    public abstract BaseAnnotation Create(Page page, Annotation tcAnnotation);

    public abstract Annotation CreateImplementation(Page page, BaseAnnotation annotation);

    public abstract void UpdateImplementation(Page page, BaseAnnotation annotation, Annotation tcAnnotation);

    public abstract IList<Annotation> ExtractReferences(Annotation tcAnnotation);

    /// <summary>
    /// The ID as text, or null for a missing annotation such as an absent popup.
    /// </summary>
    protected string GenerateID(Annotation annotation)
        => annotation == null ? null : IDProvider.GetID(annotation).ToString();
}

public abstract partial class AnnotationCreator<TCAnnotationType, AnnotationType>
    where TCAnnotationType : Annotation
    where AnnotationType : BaseAnnotation
{
    public TCAnnotationType CastImplementationToSpecific(Annotation annotation)
        => annotation as TCAnnotationType;
}

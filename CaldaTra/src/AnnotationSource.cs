/*
 * Base class for sources of page annotations. Subclasses list a page's annotations and supply the
 * page-specific delete that the public DeleteAnnotation forwards to.
 */
using System.Collections.Generic;
using TC = TallComponents.PDF;
using TCAnn = TallComponents.PDF.Annotations;
namespace CaldaTra
{
    public abstract class AnnotationSource
    {
        protected XfaDocument document = null;

        public abstract IEnumerable<TCAnn.Annotation> GetAnnotations(int pageIdx);
        protected abstract void DeleteAnnotationSpecific(int pageIdx, TCAnn.Annotation annotation);

        public void DeleteAnnotation(int pageIdx, TCAnn.Annotation annotation) => DeleteAnnotationSpecific(pageIdx, annotation);
    }
}

/*
 * Converts a PDF link annotation into a LinkAnnotation that describes its navigation target. Only
 * the first mouse-up action is examined. A URI or launch action carries its target string, and a
 * go-to action with an internal destination carries the page index. Any other action or
 * destination, including none, logs a warning and yields null. Creating a default link or updating
 * one throws NotSupportedException.
 */
using System;
using System.Linq;
using TallComponents.PDF;
using TallComponents.PDF.Actions;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Navigation;

namespace CaldaTra;

public class LinkAnnotationCreator: AnnotationCreator<Link, LinkAnnotation>
{
    protected override void UpdateImplementationSpecific(LinkAnnotation link, Link tcLink, bool isNew)
    {
        throw new NotSupportedException();
    }

    protected override Link CreateDefaultImplementation()
    {
        throw new NotSupportedException();
    }

    protected override LinkAnnotation CreateSpecific(Link tcLink)
    {
        // FirstOrDefault yields null when the link has no mouse-up actions, which reaches the
        // default case and logs "null".
        var action = tcLink.MouseUpActions.FirstOrDefault();
        switch (action)
        {
            case UriAction uriAction:
                return new LinkAnnotation(NavigationType.Uri, uriAction.Uri);
            case LaunchAction launchAction:
                return new LinkAnnotation(NavigationType.Launch, launchAction.Path);
            case GoToAction goToAction:
                switch (goToAction.Destination)
                {
                    case InternalDestination internalDestination:
                        return new LinkAnnotation(NavigationType.GotoPage, internalDestination.Page.Index);
                    default:
                        Serilog.Log.Warning("Unsupported destination type in link annotation: " + (goToAction.Destination?.GetType().Name ?? "null"));
                        break; 
                }
                // Leaves the outer switch after the unsupported destination warning, so the method
                // falls through to the null return.
                break;
            default:
                Serilog.Log.Warning("Unsupported action type in link annotation: " + (action?.GetType().Name ?? "null"));
                break;
        }

        return null;
    }
}

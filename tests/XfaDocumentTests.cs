/*
 * Exercises XfaDocument directly, without the hub: each test opens a fresh copy of TestPdf.Form(),
 * edits fields through UpdateWidgets with update events, and reads the result back from the first
 * page's added widgets or from the document's history. The tests pin down which values each field
 * kind accepts or refuses, how pending edits are merged and then applied by a fetch, and how Reset
 * works with undo and redo.
 */
using System.Linq;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// The rules the jobs rest on, through XfaDocument: which values a field takes, pending edits,
/// and the history.
/// </summary>
public class XfaDocumentTests
{
    /// <summary>
    /// A new document per test, so no edit or history step carries over from another test.
    /// </summary>
    private static XfaDocument Open()
    {
        var document = new XfaDocument();
        Assert.True(document.Open(TestPdf.Form()));
        return document;
    }

    /// <summary>
    /// With isPending set, the edit is held in the history instead of being written to the widget,
    /// as the pending test below shows.
    /// </summary>
    private static void Update(XfaDocument document, string name, string value, bool isPending = false)
        => document.UpdateWidgets(new XfaWidgetProperty { Name = name, Value = value, IsPending = isPending, Event = XfaWidgetEvent.update });

    /// <summary>
    /// Radio buttons of one group share a name, so index picks among namesakes: index 1 is the
    /// group's second button.
    /// </summary>
    private static T Widget<T>(XfaDocument document, string name, int index = 0) where T : BaseWidget
        => document.GetContent().Pages[0].Widgets.Added.OfType<T>().Where(w => w.Name == name).ElementAt(index);

    [Fact]
    public void UpdateWidgets_WritesEachKindOfField()
    {
        var document = Open();
        Update(document, "text", "world");
        Update(document, "password", "secret");
        Update(document, "check", "TRUE");
        Update(document, "radio", "b");
        Update(document, "combo", "b");
        // A list box takes a comma-separated selection; the assertion expects only y and z back,
        // so q is dropped, and the empty string below clears the selection.
        Update(document, "list", "y,q,z");

        Assert.Equal("world", Widget<TextWidget>(document, "text").Value);
        Assert.Equal("secret", Widget<PasswordWidget>(document, "password").Value);
        Assert.True(Widget<CheckboxWidget>(document, "check").Checked);
        // Choosing "b" checks the second button of the group and unchecks the first.
        Assert.Equal((false, true), (Widget<RadioButtonWidget>(document, "radio").Checked, Widget<RadioButtonWidget>(document, "radio", 1).Checked));
        Assert.Equal("b", Widget<DropDownWidget>(document, "combo").Value);
        Assert.Equal(new[] { "y", "z" }, Widget<ListBoxWidget>(document, "list").Value);
        Update(document, "list", "");
        Assert.Empty(Widget<ListBoxWidget>(document, "list").Value);
    }

    [Theory]
    [InlineData("radio", "c")]
    [InlineData("check", "maybe")]
    [InlineData("combo", "Alpha")]
    [InlineData("button", "pressed")]
    [InlineData("nofield", "x")]
    public void UpdateWidgets_WithAValueTheFieldRefuses_ChangesNothing(string name, string value)
    {
        var document = Open();
        // Comparing the whole serialized content catches a change to any widget, and CanUndo being
        // false shows no history step was added either.
        var before = Newtonsoft.Json.JsonConvert.SerializeObject(document.GetContent());
        Update(document, name, value);
        Assert.Equal(before, Newtonsoft.Json.JsonConvert.SerializeObject(document.GetContent()));
        Assert.False(document.GetHistory().CanUndo());
    }

    [Fact]
    public void PendingEdit_IsReplacedByTheNextOfTheSameField_AndAppliedByAFetch()
    {
        var document = Open();
        Update(document, "text", "w", isPending: true);
        Update(document, "text", "wo", isPending: true);
        Assert.True(document.GetHistory().HasPendingUpdate());
        Assert.Equal("hello", Widget<TextWidget>(document, "text").Value);

        // The fetch writes the merged pending edit; a single undo then returns to the opening
        // value, so both pending edits made one history step.
        document.Fetch("save", false);
        Assert.False(document.GetHistory().HasPendingUpdate());
        Assert.Equal("wo", Widget<TextWidget>(document, "text").Value);
        document.GetHistory().Undo();
        Assert.Equal("hello", Widget<TextWidget>(document, "text").Value);
    }

    [Fact]
    public void Reset_GoesBackToTheOpeningState_AndCanBeUndone()
    {
        var document = Open();
        var history = document.GetHistory();
        Update(document, "text", "one");
        Update(document, "text", "two");
        history.Undo();
        int undoneState = history.GetStateId();
        Assert.True(history.CanRedo());

        // Reset drops the redo branch and takes a new state id; undoing it restores "one" with the
        // id saved above, and redoing it brings back the opening value, after which nothing is
        // left to redo.
        document.Reset();
        Assert.Equal("hello", Widget<TextWidget>(document, "text").Value);
        Assert.False(history.CanRedo());
        Assert.NotEqual(undoneState, history.GetStateId());

        Assert.True(history.Undo());
        Assert.Equal("one", Widget<TextWidget>(document, "text").Value);
        Assert.Equal(undoneState, history.GetStateId());
        Assert.True(history.Redo());
        Assert.False(history.Redo());
        Assert.Equal("hello", Widget<TextWidget>(document, "text").Value);
    }
}

/*
 * A text field that stays in sync with a model through get/set delegates and a refresh callback
 * added to the Binder. When the user types, set is called. The refresh writes the model value back
 * only while the box is unfocused, and records it in pushed so the TextChanged it causes is not
 * sent back to set. While pending returns true, the box is hidden and disabled and a pulsing
 * overlay of bars is shown. Paint sets the background from focus or hover and shows the accent
 * border only on focus.
 */
namespace Alletra.App.UI.Launch;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

sealed class StoryInput : StackPanel
{
    readonly TextBox box;
    readonly Border chrome;
    readonly Grid shimmer;
    readonly Func<string> accent;
    bool focused, hover;
    /// <summary>
    /// Holds the text last written by the refresh, so the TextChanged that write causes can be
    /// recognised and ignored.
    /// </summary>
    string? pushed;

    public StoryInput(Binder b,string? title,string hint,string prompt,
        Func<string> get,Action<string> set,Func<string> accent,int lines=1,bool large=false,
        Func<bool>? pending=null)
    {
        this.accent=accent; Spacing=6;
        if(title is not null) Children.Add(Kit.Label(title,hint));

        box=LibraryParts.PlainTextBox(prompt,large?14.5:13);
        box.AcceptsReturn=lines>1; box.TextWrapping=lines>1?TextWrapping.Wrap:TextWrapping.NoWrap;
        // For lines=3 the box is 57 high at minimum and 120 at most. A single line has no minimum,
        // and the maximum never drops below 120.
        box.MinHeight=lines>1?lines*19:0; box.MaxHeight=Math.Max(lines,6)*20;
        if(large) box.FontWeight=Microsoft.UI.Text.FontWeights.SemiBold;

        chrome=new Border{CornerRadius=new(10),BorderThickness=new(1.5),
            Padding=new(12,large?11:10,12,large?11:10),Child=box};
        shimmer=Shimmer(lines); shimmer.Visibility=Visibility.Collapsed;
        // Both children share one grid cell, so the shimmer is drawn over the bordered box.
        var stack=new Grid{Children={chrome,shimmer}}; Children.Add(stack);

        box.GotFocus+=(_,_)=>{focused=true;Paint();};
        box.LostFocus+=(_,_)=>{focused=false;Paint();};
        stack.PointerEntered+=(_,_)=>{hover=true;Paint();};
        stack.PointerExited+=(_,_)=>{hover=false;Paint();};
        // The first check swallows the echo of a programmatic write. The second calls set only
        // when the text really differs from the model.
        box.TextChanged+=(_,_)=>{if(box.Text==pushed){pushed=null;return;}if(box.Text!=get())set(box.Text);};
        b.Add(()=>
        {
            // Skipped while focused so that a refresh never overwrites text the user is typing.
            if(!focused&&box.Text!=get()) box.Text=pushed=get();
            bool wait=pending?.Invoke()==true;
            // Opacity 0, rather than collapsing the box, keeps its layout size, so the overlay
            // fills the same space.
            box.Opacity=wait?0:1; box.IsEnabled=!wait; shimmer.Visibility=wait?Visibility.Visible:Visibility.Collapsed;
            Paint();
        });
    }

    void Paint()
    {
        chrome.Background=focused||hover?Tokens.Raised:Tokens.Field;
        chrome.BorderBrush=focused?Kit.Brush(accent(),0.9):Tokens.Clear;
    }

    static Grid Shimmer(int lines)
    {
        // At least one bar is always drawn. With several lines the last bar is shorter, e.g.
        // lines=3 gives widths 260, 260 and 150.
        var c=Alletra.App.Theme.UI.VStack(7); for(int i=0;i<Math.Max(1,lines);i++)
            c.Children.Add(new Border{Height=9,CornerRadius=new(4.5),Background=Tokens.PrimaryAt(0.09),
                HorizontalAlignment=HorizontalAlignment.Left,Width=i==lines-1&&lines>1?150:260});
        c.Margin=new(12,0,12,0); c.VerticalAlignment=VerticalAlignment.Center;
        // Not hit-testable, so the overlay does not take pointer input meant for the field.
        var g=new Grid{IsHitTestVisible=false,Children={c}};
        var pulse=new DoubleAnimation{From=.45,To=1,Duration=TimeSpan.FromMilliseconds(700),
            AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever};
        var story=new Storyboard(); Storyboard.SetTarget(pulse,c);
        Storyboard.SetTargetProperty(pulse,"Opacity"); story.Children.Add(pulse);
        // The pulse starts only when system animations are enabled, and it is stopped when the
        // overlay unloads.
        g.Loaded+=(_,_)=>{var ui=new Windows.UI.ViewManagement.UISettings();if(ui.AnimationsEnabled)story.Begin();};
        g.Unloaded+=(_,_)=>story.Stop();
        return g;
    }
}

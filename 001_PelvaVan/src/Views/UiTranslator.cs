using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>
/// When English is on, translates interface text as elements load: TextBlock text (or
/// its Runs), window titles and string tooltips. The text is bound into an attached
/// property whose change handler writes the translation back, so later changes to the
/// text are translated too.
/// </summary>
public static class UiTranslator
{
    // Mirrors the element's own text through a binding; every new value is translated.
    static readonly DependencyProperty BaseProp =
        DependencyProperty.RegisterAttached(ajf.atd.eK(), typeof(string), typeof(UiTranslator),
            new PropertyMetadata(null, OnBaseChanged));

    // Marks an element whose text has already been hooked.
    static readonly DependencyProperty GuardProp =
        DependencyProperty.RegisterAttached(ajf.atd.ek(), typeof(bool), typeof(UiTranslator),
            new PropertyMetadata(false));

    /// <summary>
    /// Nothing is hooked unless English is on. Both handlers pass handledEventsToo, so they run for
    /// every FrameworkElement even when the event was already handled.
    /// </summary>
    public static void Install()
    {
        if (!L.En) return;

        EventManager.RegisterClassHandler(typeof(FrameworkElement),
                                          FrameworkElement.LoadedEvent,
                                          new RoutedEventHandler(WindowOnLoaded), true);
        // SizeChanged runs the same hook, so an element that only reports a size change is still
        // reached. The guard keeps its text from being hooked twice.
        EventManager.RegisterClassHandler(typeof(FrameworkElement),
                                          FrameworkElement.SizeChangedEvent,
                                          new SizeChangedEventHandler((s, e) => WindowOnLoaded(s, e)), true);
    }

    static void WindowOnLoaded(object sender, RoutedEventArgs _)
    {
        if (sender is not FrameworkElement fe) return;

        // Text and titles are hooked only once per element.
        if (fe.GetValue(GuardProp) is false)
        {
            fe.SetValue(GuardProp, true);

            switch (fe)
            {
                case TextBlock tb:
                    // A TextBlock with at most one inline is hooked on its own Text. One that
                    // holds several inlines, or a single Run whose Text is bound, has each Run
                    // hooked instead.
                    if (tb.Inlines.Count <= 1 && (tb.Inlines.FirstInline is not Run run || !WasTranslated(run)))
                        TranslateImpl(tb, TextBlock.TextProperty);
                    else
                        foreach (var r in tb.Inlines.OfType<Run>().ToList())
                            TranslateImpl(r, Run.TextProperty);
                    break;

                case Window w:
                    TranslateImpl(w, Window.TitleProperty);
                    break;
            }
        }

        // Tooltips sit outside the guard, so they are checked again on every Loaded and
        // SizeChanged.
        if (fe.ToolTip is string tip)
        {
            var te = L.T(tip);
            if (te != tip) fe.SetCurrentValue(FrameworkElement.ToolTipProperty, te);
        }
    }

    static void TranslateImpl(DependencyObject o, DependencyProperty dp)
    {
        var bind = new Binding
        {
            Path = new PropertyPath(dp),
            Mode = BindingMode.OneWay
        };
        // RelativeSource.Self only works on framework elements and framework content elements.
        bool le = o is FrameworkElement; bool fc = o is FrameworkContentElement;
        // Any other object gets no binding, and its text is left untranslated.
        if (le || fc)
        {
            bind.RelativeSource = RelativeSource.Self;
            BindingOperations.SetBinding(o, BaseProp, bind);
        }
    }

    static void OnBaseChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Null and empty text are left alone.
        if (e.NewValue is not string src || src.Length == 0) return;

        var dst = L.T(src);
        // Only a translation that differs from the source is written back.
        if (dst == src) return;

        switch (o)
        {
            // SetCurrentValue keeps any binding or local value on the target, so a bound text
            // stays bound and its later values pass through here again.
            case TextBlock  tb: tb.SetCurrentValue(TextBlock.TextProperty, dst);  break;
            case Run        r : r.SetCurrentValue(Run.TextProperty, dst);          break;
            case Window     w : w.SetCurrentValue(Window.TitleProperty, dst);      break;
        }
    }

    static bool WasTranslated(Run r) => r != null && BindingOperations.IsDataBound(r, Run.TextProperty);
}

using System;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace lable_redo_v4.Views;

/// <summary>
/// The program's shared style file for windows whose layout is built in code.
/// </summary>
public static class SharedStyles
{
    public static IStyle Build(IServiceProvider? serviceProvider)
    {
        // The source is an absolute avares address, so no base address is needed from the
        // service provider.
        return new StyleInclude((Uri?)null) { Source = new Uri("avares://lable_redo_v4/Styles/Styles.axaml") };
    }
}

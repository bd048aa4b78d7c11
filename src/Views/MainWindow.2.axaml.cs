using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Selvedor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one catalogue card. All relative bindings resolve against the model item set as its
    /// DataContext.
    /// </summary>
    private Control BuildModelCard()
    {
        static TextBlock Caption(Binding text)
        {
            var caption = new TextBlock();
            caption.Bind(TextBlock.TextProperty, text);
            caption.Classes.Add("caption");
            return caption;
        }

        var card = new Border
        {
            CornerRadius = (CornerRadius)this.FindResource("ControlRadius")!,
            Padding = new Thickness(16, 16, 16, 16),
            Margin = new Thickness(0, 0, 0, 8),
        };
        card.Classes.Add("model-card");
        // A resource observable re-applies the brush when the resource changes. The corner radius
        // above is read once, when the card is built.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBrush"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
        };
        card.Child = layout;

        var summary = new StackPanel { Spacing = 6 };
        layout.Children.Add(summary);

        var name = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        name.Classes.Add("model-name");
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
        summary.Children.Add(name);

        var repositoryLink = new Button();
        repositoryLink.Classes.Add("model-link");
        repositoryLink.Click += OpenModelRepository;
        // The link is hidden entirely when the item has no repository.
        repositoryLink.Bind(Visual.IsVisibleProperty, new Binding("HasRepositoryLink"));
        repositoryLink.Bind(ToolTip.TipProperty, new Binding("RepositoryUri"));
        AutomationProperties.SetName(repositoryLink, "Open model on Hugging Face");
        var repositoryId = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        repositoryId.Bind(TextBlock.TextProperty, new Binding("RepositoryId"));
        repositoryLink.Content = repositoryId;
        summary.Children.Add(repositoryLink);

        summary.Children.Add(Caption(new Binding("RuntimeName")));
        summary.Children.Add(Caption(new Binding("ArtifactSize")));

        var installed = new TextBlock { Text = "Installed · available offline" };
        installed.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        installed.Classes.Add("caption");
        summary.Children.Add(installed);

        var details = new StackPanel { Spacing = 8 };
        var fileName = new SelectableTextBlock { FontSize = 12 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.Classes.Add("reader");
        details.Children.Add(fileName);
        details.Children.Add(Caption(new Binding("Parameters")));
        var memory = new TextBlock();
        memory.Classes.Add("model-memory");
        memory.Classes.Add("caption");
        memory.Bind(TextBlock.TextProperty, new Binding("MemoryRequirements"));
        memory.Bind(ToolTip.TipProperty, new Binding("MemoryCaveat"));
        details.Children.Add(memory);
        details.Children.Add(Caption(new Binding("MemoryCaveat")));
        details.Children.Add(Caption(new Binding("Metadata")));
        // For example, "en, de" displays as "Languages: en, de".
        details.Children.Add(Caption(new Binding("LanguageSummary") { StringFormat = "Languages: {0}" }));
        summary.Children.Add(new Expander
        {
            Header = "Identity and resource details",
            Content = details,
        });

        var download = new Button { VerticalAlignment = VerticalAlignment.Top };
        // The Auto column sizes to the button, and the summary takes the remaining width.
        Grid.SetColumn(download, 1);
        download.Classes.Add("secondary");
        download.Classes.Add("action");
        download.Bind(ToolTip.TipProperty, new Binding("DownloadAction"));
        download.Bind(AutomationProperties.NameProperty, new Binding("DownloadAction"));
        // The card's DataContext is the model item, so the command is looked up on the enclosing
        // Window's DataContext instead.
        download.Bind(Button.CommandProperty, new Binding("DataContext.DownloadModelCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty binding passes the card's own DataContext, the model item, as the command
        // parameter.
        download.Bind(Button.CommandParameterProperty, new Binding());

        // Both icons share one Panel cell. Their visibility bindings on IsDownloaded are
        // complementary, so only one shows at a time.
        var icons = new Panel();
        var downloadIcon = new ShapePath { Data = (Geometry?)this.FindResource("IconDownload") };
        downloadIcon.Classes.Add("icon");
        downloadIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded") { Converter = BoolConverters.Not });
        icons.Children.Add(downloadIcon);
        var installedIcon = new ShapePath { Data = (Geometry?)this.FindResource("IconInstalled") };
        installedIcon.Classes.Add("icon");
        installedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        icons.Children.Add(installedIcon);
        download.Content = icons;
        layout.Children.Add(download);

        return card;
    }
}

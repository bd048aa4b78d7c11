using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Shapes = Avalonia.Controls.Shapes;

namespace Selvedor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one card whose bindings all resolve against the model item set as the card's
    /// DataContext.
    /// </summary>
    private Control BuildModelCard()
    {
        var card = new Border
        {
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8)
        };
        card.Classes.Add("model-card");
        // A dynamic resource keeps the brush in step with theme changes after the card is built.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBrush"));
        // This is looked up once. If the key is missing or is not a CornerRadius, the card keeps
        // its default corners.
        if (this.FindResource("ControlRadius") is CornerRadius radius)
            card.CornerRadius = radius;

        // The star column gives the details whatever width the Auto-sized action column leaves,
        // which is why the text blocks wrap.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };
        card.Child = layout;

        var details = new StackPanel { Spacing = 6 };
        layout.Children.Add(details);

        var name = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        name.Classes.Add("model-name");
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        details.Children.Add(name);

        var repositoryLink = new Button();
        repositoryLink.Classes.Add("model-link");
        repositoryLink.Click += OpenModelRepository;
        // The button is hidden entirely when the item reports no repository link.
        repositoryLink.Bind(Visual.IsVisibleProperty, new Binding("HasRepositoryLink"));
        repositoryLink.Bind(ToolTip.TipProperty, new Binding("RepositoryUri"));
        AutomationProperties.SetName(repositoryLink, "Open model on Hugging Face");
        var repositoryId = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        repositoryId.Bind(TextBlock.TextProperty, new Binding("RepositoryId"));
        repositoryLink.Content = repositoryId;
        details.Children.Add(repositoryLink);

        details.Children.Add(CreateCaption("RuntimeName"));
        details.Children.Add(CreateCaption("ArtifactSize"));

        var installed = new TextBlock { Text = "Installed · available offline" };
        installed.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        installed.Classes.Add("caption");
        details.Children.Add(installed);

        var identity = new StackPanel { Spacing = 8 };

        var fileName = new SelectableTextBlock { FontSize = 12 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.Classes.Add("reader");
        identity.Children.Add(fileName);

        identity.Children.Add(CreateCaption("Parameters"));

        var memory = CreateCaption("MemoryRequirements");
        memory.Classes.Add("model-memory");
        memory.Bind(ToolTip.TipProperty, new Binding("MemoryCaveat"));
        identity.Children.Add(memory);

        identity.Children.Add(CreateCaption("MemoryCaveat"));
        identity.Children.Add(CreateCaption("Metadata"));

        var languages = new TextBlock();
        languages.Bind(TextBlock.TextProperty, new Binding("LanguageSummary") { StringFormat = "Languages: {0}" });
        languages.Classes.Add("caption");
        identity.Children.Add(languages);

        details.Children.Add(new Expander
        {
            Header = "Identity and resource details",
            Content = identity
        });

        var actions = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        var download = new Button { VerticalAlignment = VerticalAlignment.Top };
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
        var downloadIcon = new Shapes.Path { Data = (Geometry?)this.FindResource("IconDownload") };
        downloadIcon.Classes.Add("icon");
        downloadIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded") { Converter = BoolConverters.Not });
        icons.Children.Add(downloadIcon);
        var installedIcon = new Shapes.Path { Data = (Geometry?)this.FindResource("IconInstalled") };
        installedIcon.Classes.Add("icon");
        installedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        icons.Children.Add(installedIcon);
        download.Content = icons;
        actions.Children.Add(download);

        // Use model and delete act on installed files only; the download button covers the rest.
        var useModel = CreateActionButton("DownloadModelCommand", "IconInstalled", "Use model", "Use model");
        useModel.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        actions.Children.Add(useModel);

        var delete = CreateActionButton("DeleteModelCommand", "IconTrash", "Delete this model from the local disk", "Delete installed model");
        delete.Classes.Add("delete-model");
        delete.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        actions.Children.Add(delete);

        return card;
    }

    private static TextBlock CreateCaption(string path)
    {
        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding(path));
        caption.Classes.Add("caption");
        return caption;
    }

    /// <summary>
    /// Builds an icon-only button, so the tooltip and the automation name carry its meaning.
    /// </summary>
    private Button CreateActionButton(string commandName, string iconKey, string tip, string automationName)
    {
        var button = new Button();
        button.Classes.Add("secondary");
        button.Classes.Add("action");
        // Commands live on the window's view model rather than on the model item, so the binding
        // climbs to the Window's DataContext by name.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty binding passes the card's own DataContext, the model item, as the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, automationName);

        // This is resolved once. A missing or non-Geometry resource leaves Data null, and the icon
        // draws nothing.
        var icon = new Shapes.Path { Data = this.FindResource(iconKey) as Geometry };
        icon.Classes.Add("icon");
        button.Content = icon;
        return button;
    }
}

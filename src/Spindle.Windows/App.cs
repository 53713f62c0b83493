/*
 * Sets up the desktop app's look and opens its first window. Initialize fixes the light variant
 * and adds the Fluent theme. It then fills Resources with named brushes, a font family and one
 * geometry per icon key, and appends class-based styles through Add. Views reach these by resource
 * key or by style class. OnFrameworkInitializationCompleted then creates MainWindow when running
 * under a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Spindle.Windows;

// The light Fluent theme plus the brushes, glyphs and style classes the views look up by name.
public sealed class App : Application
{
  // Every icon key draws the same plain glyph: a small circle.
  private const string Glyph = "M8,1 A7,7 0 1 1 8,15 A7,7 0 1 1 8,1 Z";

  /// <summary>
  /// Each name becomes its own resource key in Initialize, so adding a name here is all it takes to
  /// make a new key resolvable.
  /// </summary>
  private static readonly string[] Icons =
  [
    "IconAdd", "IconAlert", "IconArchive", "IconArrowDownload", "IconArrowSplit", "IconArrowSync", "IconArrowUndo",
    "IconBot", "IconBranch", "IconBuildingMultiple", "IconCalendarLtr", "IconCheckmark", "IconCheckmarkCircleFilled",
    "IconChevronDown", "IconChevronLeft", "IconChevronRight", "IconChevronUpDown", "IconClock", "IconCloudOff", "IconCopy",
    "IconDataBarVertical", "IconDelete", "IconDesktop", "IconDismiss", "IconDismiss16", "IconDrinkCoffee", "IconEdit",
    "IconErrorCircleFilled", "IconEye", "IconFolder", "IconInfoFilled", "IconKeyboard", "IconLink", "IconLockClosed",
    "IconMoney", "IconMoreHorizontal", "IconOpen", "IconPeople", "IconPersonCircle", "IconPin", "IconPlay", "IconPlayCircle",
    "IconPlayFilled", "IconPower", "IconSearch", "IconSettings", "IconShield", "IconSignOut", "IconSparkle",
    "IconSparkleFilled", "IconStopFilled", "IconTag", "IconTextBulletListAdd", "IconTimer", "IconWarningFilled", "IconWindow",
  ];

  /// <summary>
  /// Order matters here: the Fluent theme goes into Styles before any of the app's styles, and Add
  /// appends every later style after it, in the order of the calls below.
  /// </summary>
  public override void Initialize()
  {
    // The variant is pinned to Light rather than left to follow the system, which matches the
    // fixed light colours chosen below.
    RequestedThemeVariant = ThemeVariant.Light;
    Styles.Add(new FluentTheme());

    // These brushes are built once and shared by several keys and styles. For example, stroke
    // backs CardStrokeBrush, DividerBrush and the card, toast and flyout borders, so changing one
    // variable here changes all of them.
    var primary = Brush("#1B1B1B");
    var secondary = Brush("#5C5C5C");
    var tertiary = Brush("#8A8A8A");
    var brand = Brush("#0F6CBD");
    var brandTint = Brush("#E3EEF9");
    var critical = Brush("#C42B1C");
    var caution = Brush("#9D5D00");
    var success = Brush("#0F7B0F");
    var white = Brush("#FFFFFF");
    var stroke = Brush("#E0E0E0");
    var chip = Brush("#EBEBEB");
    var subtle = Brush("#F0F0F0");
    // A comma-separated family list is tried in order, so the last generic name catches systems
    // that have none of the named fonts.
    var mono = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");

    Resources["TextPrimaryBrush"] = primary;
    Resources["TextSecondaryBrush"] = secondary;
    Resources["TextTertiaryBrush"] = tertiary;
    Resources["BrandBrush"] = brand;
    // BrandBrush and AccentBrush hold the same brush instance.
    Resources["AccentBrush"] = brand;
    Resources["BrandTintBrush"] = brandTint;
    Resources["CriticalBrush"] = critical;
    Resources["OnCriticalBrush"] = white;
    Resources["CardBackgroundBrush"] = white;
    Resources["SolidCardBackgroundBrush"] = white;
    Resources["CardBackgroundSecondaryBrush"] = Brush("#F6F6F6");
    Resources["CardStrokeBrush"] = stroke;
    Resources["DividerBrush"] = stroke;
    Resources["ControlStrongStrokeBrush"] = tertiary;
    Resources["SubtleFillHoverBrush"] = subtle;
    Resources["ChipBackgroundBrush"] = chip;
    // The eight-digit form puts alpha in the leading pair, so this scrim lets what lies behind it
    // show through.
    Resources["ScrimBrush"] = Brush("#66000000");
    Resources["LogoInkBrush"] = primary;
    Resources["LogoAccentBrush"] = brand;
    Resources["FlyoutBackgroundBrush"] = white;
    Resources["FlyoutStrokeBrush"] = Brush("#CCCCCC");
    // This key resolves to the platform default family, not to the mono list above.
    Resources["SpindleFontFamily"] = FontFamily.Default;
    // Parse runs once per key, so each key gets its own geometry object of the same shape.
    foreach (var icon in Icons) Resources[icon] = StreamGeometry.Parse(Glyph);

    // Text
    Add(x => x.Is<TextBlock>().Class("caption"), (TextBlock.FontSizeProperty, 12.0));
    Add(x => x.Is<TextBlock>().Class("bodyLarge"), (TextBlock.FontSizeProperty, 18.0));
    Add(x => x.Is<TextBlock>().Class("subtitle"), (TextBlock.FontSizeProperty, 20.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
    Add(x => x.Is<TextBlock>().Class("title"), (TextBlock.FontSizeProperty, 28.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
    Add(x => x.Is<TextBlock>().Class("sectionHeader"), (TextBlock.FontSizeProperty, 12.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
    Add(x => x.Is<TextBlock>().Class("strong"), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
    Add(x => x.Is<TextBlock>().Class("medium"), (TextBlock.FontWeightProperty, FontWeight.Medium));
    Add(x => x.Is<TextBlock>().Class("wrap"), (TextBlock.TextWrappingProperty, TextWrapping.Wrap));
    // The clock class sets both size and the mono family, so a clock needs only this one class,
    // while mono alone leaves the size unchanged.
    Add(x => x.Is<TextBlock>().Class("clock"), (TextBlock.FontSizeProperty, 20.0), (TextBlock.FontFamilyProperty, mono));
    Add(x => x.Is<TextBlock>().Class("mono"), (TextBlock.FontFamilyProperty, mono));
    Add(x => x.Is<TextBox>().Class("mono"), (TextBox.FontFamilyProperty, mono));
    Add(x => x.Is<TextBlock>().Class("onBrand"), (TextBlock.ForegroundProperty, white));
    // Each pass adds two styles, one for TextBlock and one for PathIcon. A class such as critical
    // therefore colours text and icons alike. Deconstructed foreach variables are fresh on every
    // pass, so each selector lambda captures its own name.
    foreach (var (name, brush) in new[] { ("secondary", secondary), ("tertiary", tertiary), ("brand", brand), ("critical", critical), ("caution", caution), ("success", success) })
    {
      Add(x => x.Is<TextBlock>().Class(name), (TextBlock.ForegroundProperty, brush));
      // These styles cover only TextBlock and PathIcon. A Border with critical is styled only by
      // the infobar.critical selector further down.
      Add(x => x.Is<PathIcon>().Class(name), (PathIcon.ForegroundProperty, brush));
    }

    // Icons and text boxes
    Add(x => x.Is<PathIcon>().Class("small"), (Layoutable.WidthProperty, 12.0), (Layoutable.HeightProperty, 12.0));
    Add(x => x.Is<PathIcon>().Class("large"), (Layoutable.WidthProperty, 32.0), (Layoutable.HeightProperty, 32.0));
    Add(x => x.Is<TextBox>().Class("bare"), (TextBox.BackgroundProperty, Brushes.Transparent), (TextBox.BorderThicknessProperty, new Thickness(0)));
    // A class means different things per control type: large is a 32-pixel square on a PathIcon
    // but font size 18 on a TextBox. The typed selectors keep the two from clashing.
    Add(x => x.Is<TextBox>().Class("large"), (TextBox.FontSizeProperty, 18.0));
    // Only the border brush changes, so adding or removing invalid on a TextBox toggles a
    // critical-coloured border and nothing else.
    Add(x => x.Is<TextBox>().Class("invalid"), (TextBox.BorderBrushProperty, critical));

    // Buttons
    Add(x => x.Is<Button>().Class("primary"), (Button.BackgroundProperty, brand), (Button.ForegroundProperty, white));
    // start and primary carry the same setters, as do stop and dangerFilled, but they are separate
    // styles, so editing one leaves the other unchanged.
    Add(x => x.Is<Button>().Class("start"), (Button.BackgroundProperty, brand), (Button.ForegroundProperty, white));
    Add(x => x.Is<Button>().Class("dangerFilled"), (Button.BackgroundProperty, critical), (Button.ForegroundProperty, white));
    Add(x => x.Is<Button>().Class("stop"), (Button.BackgroundProperty, critical), (Button.ForegroundProperty, white));
    Add(x => x.Is<Button>().Class("danger"), (Button.ForegroundProperty, critical));
    Add(x => x.Is<Button>().Class("subtle"), (Button.BackgroundProperty, Brushes.Transparent));
    Add(x => x.Is<Button>().Class("link"), (Button.BackgroundProperty, Brushes.Transparent), (Button.ForegroundProperty, brand));
    Add(x => x.Is<Button>().Class("icon"), (Button.BackgroundProperty, Brushes.Transparent), (Button.PaddingProperty, new Thickness(6)));
    Add(x => x.Is<Button>().Class("brandIcon"), (Button.ForegroundProperty, brand));
    // When a button carries both icon and small, both styles set Padding; small is added later, so
    // its 4 replaces icon's 6.
    Add(x => x.Is<Button>().Class("small"), (Button.PaddingProperty, new Thickness(4)));
    Add(x => x.Is<Button>().Class("field"), (Button.BackgroundProperty, white), (Button.BorderBrushProperty, stroke));
    Add(x => x.Is<Button>().Class("chip"), (Button.BackgroundProperty, chip), (Button.CornerRadiusProperty, new CornerRadius(12)));
    Add(x => x.Is<Button>().Class("row"), (Button.BackgroundProperty, Brushes.Transparent), (Button.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
    // The combined selector comes after the plain row style, so a highlighted row takes the subtle
    // fill over the transparent one. The same ordering holds for nav.selected and segment.selected
    // below.
    Add(x => x.Is<Button>().Class("row").Class("highlighted"), (Button.BackgroundProperty, subtle));
    Add(x => x.Is<Button>().Class("nav"), (Button.BackgroundProperty, Brushes.Transparent),
      (Button.HorizontalAlignmentProperty, HorizontalAlignment.Stretch), (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
      (Button.PaddingProperty, new Thickness(12, 6)));
    Add(x => x.Is<Button>().Class("nav").Class("selected"), (Button.BackgroundProperty, chip));
    Add(x => x.Is<Border>().Class("navIndicator"), (Layoutable.HeightProperty, 16.0), (Border.CornerRadiusProperty, new CornerRadius(2)));
    // Only an indicator inside a selected Button gets the brand fill; in an unselected one these
    // styles give it no background.
    Add(x => x.Is<Button>().Class("selected").Descendant().Is<Border>().Class("navIndicator"), (Border.BackgroundProperty, brand));
    Add(x => x.Is<Button>().Class("segment"), (Button.BackgroundProperty, Brushes.Transparent));
    Add(x => x.Is<Button>().Class("segment").Class("selected"), (Button.BackgroundProperty, white));

    // Surfaces
    Add(x => x.Is<Border>().Class("card"), (Border.BackgroundProperty, white), (Border.BorderBrushProperty, stroke),
      (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)), (Border.PaddingProperty, new Thickness(16)));
    // Added after the card style, so a flush card's padding of 0 replaces the card's 16.
    Add(x => x.Is<Border>().Class("card").Class("flush"), (Border.PaddingProperty, new Thickness(0)));
    Add(x => x.Is<Border>().Class("divider"), (Layoutable.HeightProperty, 1.0), (Border.BackgroundProperty, stroke));
    Add(x => x.Is<Border>().Class("chip"), (Border.BackgroundProperty, chip), (Border.CornerRadiusProperty, new CornerRadius(10)), (Border.PaddingProperty, new Thickness(8, 2)));
    Add(x => x.Is<Border>().Class("keycap"), (Border.BorderBrushProperty, tertiary), (Border.BorderThicknessProperty, new Thickness(1)), (Border.PaddingProperty, new Thickness(6, 1)));
    Add(x => x.Is<Border>().Class("badge"), (Border.BackgroundProperty, brand), (Border.CornerRadiusProperty, new CornerRadius(8)), (Border.PaddingProperty, new Thickness(5, 0)));
    Add(x => x.Is<Border>().Class("banner"), (Border.BackgroundProperty, subtle), (Border.PaddingProperty, new Thickness(16, 10)));
    // banner.brand and, below, infobar.critical follow their base styles, so they swap only the
    // background and keep the base padding.
    Add(x => x.Is<Border>().Class("banner").Class("brand"), (Border.BackgroundProperty, brandTint));
    Add(x => x.Is<Border>().Class("infobar"), (Border.BackgroundProperty, subtle), (Border.PaddingProperty, new Thickness(12)));
    Add(x => x.Is<Border>().Class("infobar").Class("critical"), (Border.BackgroundProperty, Brush("#FDE7E9")));
    Add(x => x.Is<Border>().Class("toast"), (Border.BackgroundProperty, white), (Border.BorderBrushProperty, stroke),
      (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)), (Border.PaddingProperty, new Thickness(14, 10)));
    Add(x => x.Is<Border>().Class("flyout"), (Border.BackgroundProperty, white), (Border.BorderBrushProperty, stroke),
      (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)));
    Add(x => x.Is<Border>().Class("layer"), (Border.BackgroundProperty, Brush("#F7F7F7")));
    Add(x => x.Is<Border>().Class("listRow"), (Border.BackgroundProperty, Brushes.Transparent), (Border.PaddingProperty, new Thickness(12, 8)));
    Add(x => x.Is<Border>().Class("segmented"), (Border.BackgroundProperty, chip), (Border.CornerRadiusProperty, new CornerRadius(6)), (Border.PaddingProperty, new Thickness(2)));
  }

  /// <summary>
  /// Under any other lifetime no window is created here.
  /// </summary>
  public override void OnFrameworkInitializationCompleted()
  {
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
    base.OnFrameworkInitializationCompleted();
  }

  /// <summary>
  /// Color.Parse throws on a malformed string, which would surface during Initialize.
  /// </summary>
  private static SolidColorBrush Brush(string color) => new(Color.Parse(color));

  /// <summary>
  /// Builds one Style from the selector and any number of property-value pairs, then appends it to
  /// Styles, so the order of calls decides which style wins when two set the same property on a
  /// matching control.
  /// </summary>
  private void Add(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
  {
    var style = new Style(selector);
    foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
    Styles.Add(style);
  }
}

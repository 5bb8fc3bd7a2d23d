/*
 * Lets the user pick one of three import modes by clicking cards, then confirm or cancel in a
 * modal dialog. A card click passes the card's Tag string to SelectCard, which resets all three
 * cards, highlights the chosen one and records the mode. The caller reads SelectedMode after
 * DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MySqlExporter;

public partial class ImportOptionsWindow : Window
{
    public ImportMode? SelectedMode { get; private set; }

    private static readonly SolidColorBrush SelectedBorder = new(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly SolidColorBrush DefaultBorder = new(Color.FromRgb(0xD1, 0xD5, 0xDB));

    public ImportOptionsWindow()
    {
        InitializeComponent();
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        var tag = card.Tag?.ToString();
        SelectCard(tag);
    }

    /// <summary>
    /// Known tags are Replace, Upsert and InsertNew. Any other tag, or null, resets every card and
    /// returns early, so SelectedMode keeps its previous value.
    /// </summary>
    private void SelectCard(string? tag)
    {
        // Сбросить все до дефолта
        ResetCard(CardReplace, RadioReplace, DotReplace);
        ResetCard(CardUpsert, RadioUpsert, DotUpsert);
        ResetCard(CardInsert, RadioInsert, DotInsert);

        // Выбрать нужную
        var (card, radio, dot) = tag switch
        {
            "Replace" => (CardReplace, RadioReplace, DotReplace),
            "Upsert" => (CardUpsert, RadioUpsert, DotUpsert),
            "InsertNew" => (CardInsert, RadioInsert, DotInsert),
            _ => ((Border?)null, (Border?)null, (Ellipse?)null)
        };

        if (card == null) return;

        card.BorderBrush = SelectedBorder;
        card.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF));
        if (radio != null) radio.BorderBrush = SelectedBorder;
        if (dot != null) dot.Visibility = Visibility.Visible;

        // Reached only for the three known tags, so the null arm never applies here.
        SelectedMode = tag switch
        {
            "Replace" => ImportMode.Replace,
            "Upsert" => ImportMode.Upsert,
            "InsertNew" => ImportMode.InsertNew,
            _ => null
        };

        TxtHint.Visibility = Visibility.Collapsed;
    }

    private void ResetCard(Border card, Border radio, Ellipse dot)
    {
        card.BorderBrush = DefaultBorder;
        // FindResource throws if no SecondaryBrush resource can be found.
        card.Background = (SolidColorBrush)FindResource("SecondaryBrush");
        radio.BorderBrush = DefaultBorder;
        dot.Visibility = Visibility.Collapsed;
    }

    private void BtnProceed_Click(object sender, RoutedEventArgs e)
    {
        // Proceed stays blocked and shows the hint until a card has set a mode.
        if (SelectedMode == null)
        {
            TxtHint.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

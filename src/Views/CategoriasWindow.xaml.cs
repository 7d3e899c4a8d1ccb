/*
 * Edits categories, and a successful save closes the window. Colour swatches are built in code
 * from CategoriasViewModel.Paleta and share one round template. A row's colour button remembers
 * its category and opens the popup beside itself, and clicking a swatch writes that swatch's hex
 * value to the remembered category.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class CategoriasWindow : Window
{
    private readonly CategoriasViewModel _vm;
    private CategoriaEditable? _categoriaParaColor;

    public CategoriasWindow(Usuario usuario)
    {
        InitializeComponent();
        _vm = new CategoriasViewModel(usuario, App.Sync);
        DataContext = _vm;

        _vm.GuardadoExitoso += Close;

        CrearBotonesPaleta();
    }

    /// <summary>
    /// Crea los botones de la paleta de color desde <see cref="CategoriasViewModel.Paleta"/>.
    /// </summary>
    private void CrearBotonesPaleta()
    {
        // The template is built and sealed once, then shared by every swatch.
        var template = CrearTemplateCircular();

        foreach (var hex in CategoriasViewModel.Paleta)
        {
            var boton = new Button
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(3),
                Cursor = Cursors.Hand,
                Tag = hex,
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)),
                BorderThickness = new Thickness(0),
                Template = template,
                ToolTip = hex
            };
            boton.Click += BtnPaletaColor_Click;
            PaletaPanel.Children.Add(boton);
        }
    }

    private static ControlTemplate CrearTemplateCircular()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // A radius of 14 is half the 28-pixel button size, so each swatch is drawn as a circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        // Binding to the templated parent's Background lets each swatch show its own brush through
        // the shared template.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Seal();
        return template;
    }

    private void BtnColor_Click(object sender, RoutedEventArgs e)
    {
        // The row's DataContext is the category whose colour will change.
        _categoriaParaColor = (CategoriaEditable)((Button)sender).DataContext;
        PopupColor.PlacementTarget = (Button)sender;
        PopupColor.IsOpen = true;
    }

    private void BtnPaletaColor_Click(object sender, RoutedEventArgs e)
    {
        // If no category has been remembered, the click only closes the popup.
        if (_categoriaParaColor is not null && sender is Button boton)
            _categoriaParaColor.Color = (string)boton.Tag;
        PopupColor.IsOpen = false;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
}

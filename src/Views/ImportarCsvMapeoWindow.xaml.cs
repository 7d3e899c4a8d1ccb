/*
 * Lets the user assign CSV columns to entry fields before an import. Each combo box offers the
 * same option list: a "(ninguno)" entry with index -1 plus one entry per column. The boxes are
 * pre-selected from a suggested mapping. Importar builds a CsvMapeo from the selections and
 * returns it through Resultado with DialogResult set to true.
 */
using GestorContrasenas.WPF.Services;
using System.Windows;

namespace GestorContrasenas.WPF.Views;

public partial class ImportarCsvMapeoWindow : Window
{
    private readonly List<ColumnaOpcion> _opciones;

    /// <summary>
    /// Mapeo resultante. Válido únicamente cuando
    /// <see cref="Window.DialogResult"/> es true.
    /// </summary>
    public CsvMapeo Resultado { get; private set; } = null!;

    public ImportarCsvMapeoWindow(
        string[] columnas, int totalFilas, CsvMapeo mapeoSugerido)
    {
        InitializeComponent();

        TxtInfo.Text = $"{columnas.Length} columna(s) detectada(s)  ·  " +
                       $"{totalFilas} fila(s)";

        // Primera entrada: la opción de ignorar la columna (índice -1)
        _opciones = new List<ColumnaOpcion>
        {
            new() { Indice = -1, Nombre = string.Empty },
        };
        // Option Indice c matches column c of the header row, so an option's Indice is that
        // column's position.
        for (int c = 0; c < columnas.Length; c++)
            _opciones.Add(new ColumnaOpcion { Indice = c, Nombre = columnas[c] });

        // All seven combo boxes share one list, so the item that Opcion returns is found by
        // reference in every box.
        CboTitulo.ItemsSource    = _opciones;
        CboUsuario.ItemsSource   = _opciones;
        CboContrasena.ItemsSource= _opciones;
        CboUrl.ItemsSource       = _opciones;
        CboNotas.ItemsSource     = _opciones;
        CboCarpeta.ItemsSource   = _opciones;
        CboFavorito.ItemsSource  = _opciones;

        CboTitulo.SelectedItem    = Opcion(mapeoSugerido.Titulo);
        CboUsuario.SelectedItem   = Opcion(mapeoSugerido.Usuario);
        CboContrasena.SelectedItem= Opcion(mapeoSugerido.Contrasena);
        CboUrl.SelectedItem       = Opcion(mapeoSugerido.Url);
        CboNotas.SelectedItem     = Opcion(mapeoSugerido.Notas);
        CboCarpeta.SelectedItem   = Opcion(mapeoSugerido.Carpeta);
        CboFavorito.SelectedItem  = Opcion(mapeoSugerido.Favorito);
    }

    /// <summary>
    /// A suggested index that matches no column falls back to the ignore option; with 3 columns, a
    /// suggested 5 selects "(ninguno)".
    /// </summary>
    private ColumnaOpcion Opcion(int indice) =>
        _opciones.FirstOrDefault(o => o.Indice == indice) ?? _opciones[0];

    private void BtnImportar_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Text = string.Empty;

        var mapeo = new CsvMapeo
        {
            Titulo     = ((ColumnaOpcion)CboTitulo.SelectedItem).Indice,
            Usuario    = ((ColumnaOpcion)CboUsuario.SelectedItem).Indice,
            Contrasena = ((ColumnaOpcion)CboContrasena.SelectedItem).Indice,
            Url        = ((ColumnaOpcion)CboUrl.SelectedItem).Indice,
            Notas      = ((ColumnaOpcion)CboNotas.SelectedItem).Indice,
            Carpeta    = ((ColumnaOpcion)CboCarpeta.SelectedItem).Indice,
            Favorito   = ((ColumnaOpcion)CboFavorito.SelectedItem).Indice,
        };

        // Contraseña is checked before Título, so when both are unset only the Contraseña message
        // shows.
        if (mapeo.Contrasena == -1)
        {
            TxtError.Text = "El campo 'Contraseña' es obligatorio.";
            return;
        }
        if (mapeo.Titulo == -1)
        {
            TxtError.Text = "El campo 'Título' es obligatorio.";
            return;
        }

        Resultado    = mapeo;
        // Setting DialogResult closes the modal window. Cancelar only calls Close, which leaves
        // Resultado unset and DialogResult not true.
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
}

public class ColumnaOpcion
{
    public int    Indice { get; init; }
    public string Nombre { get; init; } = string.Empty;
    /// <summary>
    /// Text shown for an option: the column name, or "(ninguno)" for index -1.
    /// </summary>
    public override string ToString() => Indice == -1 ? "(ninguno)" : Nombre;
}

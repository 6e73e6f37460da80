using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace BriveTro.AutoCad;

/// <summary>Fila proprie a Brivetro în Ribbon-ul AutoCAD, cu sigla ca buton mare
/// și comenzile de conectare ca butoane mici, ca în Archicad/Revit.
///
/// <para>Butoanele sunt comenzi reale (DALTELOR, ARCHACONECTARE, ...), deci merg și de pe
/// tastatură, ca în restul AutoCAD, nu doar din panglică.</para>
///
/// <para>Dacă ribbon-ul nu e încă construit la pornire, fila se adaugă abia când
/// AutoCAD îl inițializează.</para></summary>
internal static class Panglica
{
    private const string IdTab = "BRIVETRO_TAB";

    public static void Porneste()
    {
        if (ComponentManager.Ribbon != null)
            AdaugaFila();
        else
            ComponentManager.ItemInitialized += LaInitializare;

        // La schimbarea spațiului de lucru ribbon-ul se reface și fila dispare,
        // de aceea e adăugată din nou.
        Application.SystemVariableChanged += (_, e) =>
        {
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                AdaugaFila();
        };
    }

    private static void LaInitializare(object sender, RibbonItemEventArgs e)
    {
        // This can fire while the ribbon is still null. The handler stays attached until the
        // ribbon exists, then detaches so this path adds the tab only once.
        if (ComponentManager.Ribbon == null) return;
        ComponentManager.ItemInitialized -= LaInitializare;
        AdaugaFila();
    }

    private static void AdaugaFila()
    {
        try
        {
            var ribbon = ComponentManager.Ribbon;
            // AdaugaFila runs at startup and on every WSCURRENT change, so an existing tab is left alone
            // instead of being added twice.
            if (ribbon == null || ribbon.FindTab(IdTab) != null) return;

            var tab = new RibbonTab { Title = "Brivetro", Id = IdTab };
            var source = new RibbonPanelSource { Title = "Brivetro" };

            // Butonul mare al panoului: un clic deschide paleta.
            source.Items.Add(Buton("Asistentul\nDaltelor-ai", "DALTELOR",
                "Chatul Brivetro în AutoCAD: Codul, normativele și desenul deschis. "
                + "Un clic îl deschide, al doilea îl închide.", mare: true));

            // Conectarea, starea și deconectarea sunt comenzile ARCHACONECTARE, ARCHASTARE și
            // ARCHADECONECTARE. Panglica le apelează exact ca pe o comandă scrisă de mână —
            // dacă li se schimbă numele, cele două locuri se schimbă împreună.
            var randuri = new RibbonRowPanel();
            randuri.Items.Add(Buton("Conectare", "ARCHACONECTARE",
                "Cheia Brivetro a contului tău (din cont.brivetro.ro). E aceeași ca în Archicad și Revit.", mare: false));
            // Each break puts the next small button on its own row, giving three stacked rows
            // beside the large button.
            randuri.Items.Add(new RibbonRowBreak());
            randuri.Items.Add(Buton("Starea legăturii", "ARCHASTARE",
                "Dacă AutoCAD e conectat la brivetro.ro.", mare: false));
            randuri.Items.Add(new RibbonRowBreak());
            randuri.Items.Add(Buton("Deconectare", "ARCHADECONECTARE",
                "Închide legătura cu brivetro.ro. Cheia rămâne salvată.", mare: false));
            source.Items.Add(randuri);

            tab.Panels.Add(new RibbonPanel { Source = source });
            ribbon.Tabs.Add(tab);
            Jurnal.Scrie("panglica: fila Brivetro adaugata");
        }
        catch (System.Exception ex)
        {
            // AdaugaFila runs inside AutoCAD event handlers, so errors are logged rather than thrown into
            // the host.
            Jurnal.Eroare("panglica", ex);
        }
    }

    /// <summary>O intrare a panglicii. Mare = sigla + textul dedesubt, ca celelalte butoane;
    /// mică = o linie, pentru comenzile de cont, care nu sunt punctul principal.</summary>
    private static RibbonButton Buton(string text, string comanda, string explicatie, bool mare)
    {
        return new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = mare ? RibbonItemSize.Large : RibbonItemSize.Standard,
            Orientation = mare
                ? System.Windows.Controls.Orientation.Vertical
                : System.Windows.Controls.Orientation.Horizontal,
            LargeImage = Imagine("sigla32.png"),
            Image = Imagine("sigla16.png"),
            ToolTip = explicatie,
            CommandParameter = comanda,
            CommandHandler = new Comanda()
        };
    }

    /// <summary>Sigla, din resursele compilate în add-in; null dacă resursa lipsește
    /// sau nu poate fi citită.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? Imagine(string nume)
    {
        try
        {
            using var s = typeof(Panglica).Assembly.GetManifestResourceStream("BriveTro.AutoCad.Resurse." + nume);
            if (s == null) return null;
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.StreamSource = s;
            // OnLoad decodes the whole image during EndInit, so the bitmap no longer depends on
            // the stream; Freeze lets WPF share it across threads.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>Butonul trece printr-o comandă AutoCAD obișnuită, ca aceeași pictogramă să
    /// facă totuna din panglică și de pe linia de comandă. <c>\x03\x03</c> întrerupe comanda
    /// aflată în curs: fără el, comanda s-ar pune la coadă în urma ei.</summary>
    private sealed class Comanda : System.Windows.Input.ICommand
    {
        /// <summary>
        /// Never raised: CanExecute is always true, so the buttons are never disabled.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            // The ribbon passes the clicked button as the parameter. The command name is read from
            // it, and any other parameter leaves com null, so nothing runs.
            var com = (parameter as RibbonButton)?.CommandParameter as string;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (string.IsNullOrEmpty(com) || doc == null) return;
            // The leading underscore picks the command's global name, so it runs under any AutoCAD
            // language; the trailing space acts as Enter.
            doc.SendStringToExecute("\x03\x03_" + com + " ", true, false, true);
        }
    }
}

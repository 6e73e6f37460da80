using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad;

/// <summary>
/// Bulina Brivetro: un punct mic, mereu deasupra, lângă marginea stângă a paletei când paleta
/// se vede, altfel în colțul ecranului. Un clic deschide asistentul; Anunta arată lângă ea un
/// mesaj scurt. Ferestrele trăiesc pe firul lui AutoCAD, cel care a chemat Porneste.
/// </summary>
internal static class Bulina
{
    private const int Lat = 22;
    private static Fereastra? _punct, _aviz;
    private static Label? _text;
    private static Timer? _ceas, _stinge;
    private static bool _ascunsa, _faraPaleta;

    public static bool Ascunsa => _ascunsa;

    public static void Porneste()
    {
        if (_punct != null) return;
        try
        {
            _punct = new Fereastra { Size = new Size(Lat, Lat), BackColor = Color.FromArgb(0, 120, 215), Cursor = Cursors.Hand };
            using (var cerc = new GraphicsPath()) { cerc.AddEllipse(0, 0, Lat, Lat); _punct.Region = new Region(cerc); }
            _punct.Click += (_, _) => Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("\x03\x03_DALTELOR ", true, false, false);
            _text = new Label { AutoSize = true, MaximumSize = new Size(320, 0), Padding = new Padding(8, 6, 8, 6), ForeColor = Color.White };
            _aviz = new Fereastra { BackColor = Color.FromArgb(45, 45, 48), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            _aviz.Controls.Add(_text);
            // The palette can show or move at any time; the dot follows it once a second.
            _ceas = new Timer { Interval = 1000 };
            _ceas.Tick += (_, _) => Aseaza();
            _stinge = new Timer { Interval = 6000 };
            _stinge.Tick += (_, _) => { _stinge.Stop(); _aviz.Hide(); };
            Aseaza();
            if (!_ascunsa) _punct.Show();
            _ceas.Start();
        }
        catch (Exception e) { Jurnal.Eroare("bulina", e); }
    }

    public static void Opreste()
    {
        _ceas?.Dispose(); _stinge?.Dispose(); _aviz?.Dispose(); _punct?.Dispose();
        _ceas = _stinge = null; _aviz = _punct = null; _text = null;
    }

    public static void Comuta()
    {
        _ascunsa = !_ascunsa;
        if (_punct == null) return;
        if (_ascunsa) _punct.Hide();
        else { Aseaza(); _punct.Show(); }
    }

    /// <summary>Din orice fir: mesajul trece pe firul ferestrei și stă câteva secunde lângă bulină.</summary>
    public static void Anunta(string text)
    {
        var f = _punct;
        if (f == null || !f.IsHandleCreated) return;
        try
        {
            f.BeginInvoke(new Action(() =>
            {
                if (_aviz == null || _text == null || _stinge == null) return;
                _text.Text = text;
                Aseaza();
                _aviz.Show();
                _stinge.Stop(); _stinge.Start();
            }));
        }
        catch (InvalidOperationException) { }   // fereastra s-a închis între timp
    }

    private static void Aseaza()
    {
        if (_punct == null || _aviz == null) return;
        double? stinga = null;
        // The palette is WPF, which may fail to load (Mono): then the dot keeps its own place.
        if (!_faraPaleta)
            try { stinga = LingaPaleta(); }
            catch { _faraPaleta = true; }
        Rectangle ecran = Screen.PrimaryScreen.WorkingArea;
        int x = stinga is double s ? (int)s - Lat - 8 : ecran.Right - Lat - 24, y = ecran.Bottom - Lat - 24;
        _punct.Location = new Point(x, y);
        _aviz.Location = new Point(Math.Max(ecran.Left, x - _aviz.Width - 6), y + Lat - _aviz.Height);
    }

    /// <summary>
    /// Separate and not inlined: Paleta's WPF types load when this is compiled, so a failure
    /// surfaces at the call, inside Aseaza's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static double? LingaPaleta() => Paleta.StingaPeEcran;

    /// <summary>Fereastră fără chenar, deasupra tuturor, care nu ia focusul lui AutoCAD.</summary>
    private sealed class Fereastra : Form
    {
        public Fereastra()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
        }

        protected override bool ShowWithoutActivation => true;
    }
}

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BriveTro.AutoCad
{
    /// <summary>Paleta Brivetro în AutoCAD: chat-ul din portal într-un
    /// WebView2, cu o punte prin care pagina cere add-in-ului jetonul,
    /// contextul, legarea dosarului și deschiderea linkurilor.</summary>
    internal static class Paleta
    {
        /// <summary>
        /// The GUID must stay fixed, because AutoCAD keys a palette set's saved size and docking on
        /// it.
        /// </summary>
        private static readonly Guid Id = new Guid("2d7c9e14-5a3b-4f86-b1c0-9e8d7f6a5b43");
        private static PaletteSet _ps;
        /// <summary>
        /// Built once and kept for the whole session. Its content is swapped between the waiting
        /// text, the WebView2 and the fallback panel.
        /// </summary>
        private static readonly Grid Radacina = new Grid { Background = Brushes.White, MinWidth = 380 };
        private static WebView2 _web;
        private static bool _pornit;

        /// <summary>Puntea din pagină: obiectul `DALTELOR`, ale cărui apeluri
        /// ajung la add-in prin window.chrome.webview.</summary>
        private const string Puntea =
            "(function(){if(!(window.chrome&&chrome.webview))return;var n=0,p={};"
            + "chrome.webview.addEventListener('message',function(e){var d=e.data;"
            + "if(d&&p[d.id]){p[d.id](d.rez);delete p[d.id];}});"
            + "function c(f,a){return new Promise(function(r){var id=String(++n);p[id]=r;"
            + "chrome.webview.postMessage({id:id,fn:f,arg:a||''});});}"
            + "window.DALTELOR={Jeton:function(){return c('Jeton');},"
            + "Context:function(){return c('Context');},"
            + "LeagaDosar:function(x){return c('LeagaDosar',x);},"
            + "Deschide:function(u){return c('Deschide',u).then(function(r){return r==='true';});}};})();";

        /// <summary>Adresa portalului web; se poate schimba prin DALTELOR_PORTAL.</summary>
        public static string AdresaPortalului
        {
            get
            {
                string o = Environment.GetEnvironmentVariable("DALTELOR_PORTAL");
                // A trailing '/' is dropped so later code can append "/asistent" or "/" itself.
                // The variable is read on every access.
                return !string.IsNullOrWhiteSpace(o) ? o.Trim().TrimEnd('/') : "https://cont.brivetro.example";
            }
        }

        /// <summary>Dacă paleta e creată și vizibilă.</summary>
        public static bool Vizibila
        {
            get { return _ps != null && _ps.Visible; }
        }

        /// <summary>Marginea stângă a paletei pe ecran; null dacă paleta nu e
        /// vizibilă ori n-a fost încă desenată.</summary>
        public static double? StingaPeEcran
        {
            get
            {
                // A zero width means layout has not run yet. PointToScreen also throws when the
                // grid is not attached to a window, and the catch covers that case.
                if (!Vizibila || !Radacina.IsVisible || Radacina.ActualWidth <= 0) return null;
                try { return Radacina.PointToScreen(new Point(0, 0)).X; }
                catch { return null; }
            }
        }

        /// <summary>Arată/ascunde paleta. Se creează prima oară, ancorată în
        /// dreapta ferestrei AutoCAD.</summary>
        public static void Comuta()
        {
            if (_ps == null)
            {
                _ps = new PaletteSet("Asistentul Brivetro", Id)
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton
                            | PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new System.Drawing.Size(400, 300),
                    DockEnabled = DockSides.Left | DockSides.Right
                };
                // Până se încarcă pagina, paleta arată un mesaj de așteptare.
                Radacina.Children.Add(Mesaj("Asistentul Brivetro se încarcă…"));
                _ps.AddVisual("Brivetro", Radacina);
                _ps.Visible = true;
                // Docks only when the set is not already docked, so an existing placement is left
                // alone.
                if (_ps.Dock == DockSides.None) _ps.Dock = DockSides.Right;
                Porneste();
                // The first call has already shown the set, so it must not toggle it back off.
                return;
            }
            _ps.Visible = !_ps.Visible;
            // Porneste acts only once, so calling it on every show is harmless.
            if (_ps.Visible) Porneste();
        }

        /// <summary>Pornește o singură dată: la fiecare reafișare împrospătează
        /// WebView2-ul, iar un ceas îl creează când panoul are dimensiuni reale
        /// (ori după 120 de încercări).</summary>
        private static void Porneste()
        {
            if (_pornit) return;
            // Set first, so the handler and the timer below are attached exactly once.
            _pornit = true;
            Radacina.IsVisibleChanged += (o, a) => { if (Radacina.IsVisible) Improspateaza(); };
            int incercari = 0;
            var ceas = new DispatcherTimer(DispatcherPriority.Background, Radacina.Dispatcher)
                { Interval = TimeSpan.FromMilliseconds(500) };
            ceas.Tick += (o, a) =>
            {
                incercari++;
                // Ticks every 500 ms, so 120 tries means the WebView2 is created after at most
                // about 60 s even if the panel never gets a width.
                if ((Radacina.IsVisible && Radacina.ActualWidth > 0) || incercari >= 120)
                {
                    ceas.Stop();
                    // The discarded task cannot lose an exception, because CreeazaAsync catches
                    // everything itself.
                    _ = CreeazaAsync();
                }
            };
            ceas.Start();
        }

        /// <summary>Ascunde și reafișează WebView2-ul, ca să forțeze
        /// redesenarea lui.</summary>
        private static void Improspateaza()
        {
            // Works on a local copy, because _web can be set to null while the queued action is
            // still waiting.
            WebView2 web = _web;
            if (web == null) return;
            web.Visibility = System.Windows.Visibility.Collapsed;
            // Restoring at Background priority lets a layout pass run while the control is
            // collapsed. That pass is what forces the redraw.
            web.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                web.Visibility = System.Windows.Visibility.Visible;
                web.InvalidateVisual();
            }));
        }

        /// <summary>Creează WebView2-ul (Microsoft Edge WebView2 Runtime) și
        /// încarcă asistentul; dacă nu se poate, afișează un mesaj și un buton
        /// spre chat-ul din browser.</summary>
        private static async Task CreeazaAsync()
        {
            try
            {
                // A separate, writable user data folder under LocalAppData, instead of the default
                // folder next to the host executable.
                string dosarDate = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BriveTro", "WebView2-AutoCAD");
                string dosarAddin = System.IO.Path.GetDirectoryName(typeof(Paleta).Assembly.Location);
                foreach (string dir in new[] { dosarAddin, System.IO.Path.Combine(dosarAddin, "runtimes", "win-x64", "native") })
                {
                    // The loader is looked for next to the add-in, then in the
                    // runtimes/win-x64/native layout used by the NuGet package.
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "WebView2Loader.dll"))) continue;
                    try
                    {
                        Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(dir);
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        // Calea loader-ului a fost deja fixată.
                        break;
                    }
                }
                // A null browser folder selects the installed WebView2 Runtime. "--disable-gpu"
                // makes the browser render without GPU acceleration.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dosarDate,
                    new CoreWebView2EnvironmentOptions("--disable-gpu"));
                _web = new WebView2();
                Radacina.Children.Clear();
                Radacina.Children.Add(_web);
                await _web.EnsureCoreWebView2Async(env);
                CoreWebView2 w = _web.CoreWebView2;
                // Must be registered before Navigate, because the script runs only for documents
                // created after this call. DALTELOR therefore exists on every page, the first one
                // included.
                await w.AddScriptToExecuteOnDocumentCreatedAsync(Puntea);
                w.WebMessageReceived += MesajPrimit;
                // Pages never open their own windows. Every new-window request goes through
                // Deschide and its address check.
                w.NewWindowRequested += (s, e) =>
                {
                    e.Handled = true;
                    Deschide(e.Uri);
                };
                bool prima = true;
                // Only the first completed navigation forces a redraw.
                w.NavigationCompleted += (s, e) =>
                {
                    if (!prima) return;
                    prima = false;
                    Improspateaza();
                };
                // Paleta singură, fără chenarul site-ului.
                string adresa = AdresaPortalului + "/asistent?mod=paleta";
                Jurnal.Scrie("paleta: incarc " + adresa);
                w.Navigate(adresa);
            }
            catch (Exception ex)
            {
                Jurnal.Eroare("paleta.webview2", ex);
                _web = null;
                Radacina.Children.Clear();
                StackPanel panou = new StackPanel { Margin = new Thickness(12) };
                panou.Children.Add(Mesaj("Chatul nu poate rula aici (lipsește componenta WebView2 a Windows). Îl poți folosi în browser, cu același cont."));
                Button buton = new Button { Content = "Deschide chatul în browser", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
                buton.Click += (o, a) => { Deschide(AdresaPortalului + "/asistent"); };
                panou.Children.Add(buton);
                Radacina.Children.Add(panou);
            }
        }

        /// <summary>Un mesaj simplu în locul webview-ului lipsă.</summary>
        private static TextBlock Mesaj(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>Execută operația cerută de pagină (Jeton/Context/LeagaDosar/
        /// Deschide) și trimite rezultatul înapoi, sub id-ul cererii.</summary>
        private static async void MesajPrimit(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the portal's origin is answered. For any other page the message is logged, cut
            // to 120 characters, and no reply is sent, so the promise in that page stays pending.
            if (!DinPortal(e.Source))
            {
                string sursa = e.Source ?? "";
                Jurnal.Scrie("paleta: mesaj ignorat de la " + sursa.Substring(0, Math.Min(120, sursa.Length)));
                return;
            }
            string id = "", fn = "", arg = "";
            try
            {
                System.Collections.Generic.Dictionary<string, object> o = JsonCititor.Obiect(e.WebMessageAsJson);
                id = JsonCititor.Text(o, "id");
                fn = JsonCititor.Text(o, "fn");
                arg = JsonCititor.Text(o, "arg");
            }
            catch (FormatException)
            {
                // Unreadable JSON also gets no reply.
                return;
            }
            string rez;
            // Raspunde may block on a network call for up to 10 s, so it runs off the UI thread.
            // The await resumes on the UI thread, where PostWebMessageAsJson is called.
            try { rez = await Task.Run(() => Raspunde(fn, arg)); }
            catch (Exception ex)
            {
                Jurnal.Eroare("paleta.mesaj." + fn, ex);
                // Any failure still replies under the same id, so the page's promise resolves.
                rez = Eroare("intern", "Add-in-ul AutoCAD a dat o eroare; am trimis-o echipei Brivetro.");
            }
            // rez is sent as a JSON string even when it holds JSON. If the WebView2 is gone by
            // now, the reply is dropped.
            _web?.CoreWebView2?.PostWebMessageAsJson(new JsonScriitor().Obiect().Text("id", id).Text("rez", rez).GataObiect().ToString());
        }

        /// <summary>Dacă adresa paginii are originea portalului.</summary>
        private static bool DinPortal(string sursa)
        {
            // Compares scheme, host and port only. A different port, or http in place of https,
            // does not match; the path is ignored.
            return Uri.TryCreate(sursa, UriKind.Absolute, out Uri s)
                && Uri.TryCreate(AdresaPortalului, UriKind.Absolute, out Uri p)
                && string.Equals(s.GetLeftPart(UriPartial.Authority), p.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Răspunsul pentru pagină cu o eroare.</summary>
        private static string Eroare(string cod, string mesaj)
        {
            return new JsonScriitor().Obiect().Text("eroare", cod).Text("mesaj", mesaj).GataObiect().ToString();
        }

        /// <summary>Răspunsul la o cerere a paginii: jetonul vine de la server,
        /// cu cheia add-in-ului; contextul se construiește local.</summary>
        private static string Raspunde(string fn, string arg)
        {
            switch (fn)
            {
                case "Jeton":
                    {
                        Legatura.Raspuns r = Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10000);
                        // The codes are handled as follows: -1 means no key, 401/403 is a rejected
                        // key (the server's body is passed through if it has one), and 0 means no
                        // connection. Any other code returns the body, or a generic server error.
                        if (r.Cod == 200 && r.Corp.Length > 0) return r.Corp;
                        return r.Cod == -1 ? Eroare("cheie", "Add-in-ul nu are cheia Brivetro: comanda ARCHACONECTARE.")
                            : (r.Cod == 401 || r.Cod == 403) ? (r.Corp.Length > 0 ? r.Corp : Eroare("cheie", "Cheia Brivetro a fost refuzată. Reconectează add-in-ul (ARCHACONECTARE)."))
                            : r.Cod == 0 ? Eroare("retea", "Nu am legătură cu Brivetro. Verifică internetul și încearcă din nou.")
                            : (r.Corp.Length > 0 ? r.Corp : Eroare("server", "Serverul Brivetro nu a răspuns."));
                    }
                case "Context":
                    {
                        string dosar = Legatura.Dosar;
                        // The selection is always sent empty from here.
                        JsonScriitor d = new JsonScriitor().Obiect().Text("program", "autocad").Text("sesiune", Legatura.Sesiune).Text("proiect", Legatura.Proiect).Text("selectie", "");
                        // A missing project file is sent as JSON null, not as an empty string.
                        if (dosar.Length > 0) d.Text("dosar", dosar); else d.Cheie("dosar").Brut("null");
                        return d.GataObiect().ToString();
                    }
                case "LeagaDosar":
                    {
                        // Pagina alege dosarul; un cod nevid trebuie să aibă forma unui dosar.
                        string cod = (arg ?? "").Trim();
                        // An empty code skips the format check and goes to DosarAles as it is.
                        if (cod.Length > 0 && !FormaDosar(cod)) return Eroare("dosar", "codul dosarului nu e valid");
                        string err = Legatura.DosarAles(cod);
                        // The success reply is fixed, and project_info is always false.
                        return err.Length > 0 ? Eroare("dosar", err) : "{\"ok\":true,\"project_info\":false}";
                    }
                case "Deschide":
                    // Linkurile din răspuns se deschid în browserul implicit.
                    return Deschide(arg) ? "true" : "false";
                default:
                    return Eroare("necunoscut", "functia „" + fn + "” nu exista in add-in-ul AutoCAD");
            }
        }

        /// <summary>Codul de dosar: „D-” urmat de cifre.</summary>
        private static bool FormaDosar(string cod)
        {
            // "D-" followed by 1 to 10 ASCII digits, so the length is 3 to 12. "D-1" passes, and a
            // code of 13 characters is refused.
            if (cod.Length < 3 || cod.Length > 12 || cod[0] != 'D' || cod[1] != '-') return false;
            for (int i = 2; i < cod.Length; i++) if (cod[i] < '0' || cod[i] > '9') return false;
            return true;
        }

        /// <summary>Deschide un link din pagină în browserul implicit, doar
        /// dacă e o adresă a portalului sau a serverului Brivetro.</summary>
        private static bool Deschide(string url)
        {
            // Accepted forms are the bare portal address, or a link starting with the portal or
            // Legatura.Adresa followed by '/'. The '/' keeps a different host that only begins
            // with the same text from matching. The comparison ignores case.
            if (string.IsNullOrEmpty(url) || (!url.StartsWith(AdresaPortalului + "/", StringComparison.OrdinalIgnoreCase)
                && url != AdresaPortalului && !url.StartsWith(Legatura.Adresa + "/", StringComparison.OrdinalIgnoreCase)))
            {
                Jurnal.Scrie("paleta: adresa refuzata la deschidere: " + (url ?? "").Substring(0, Math.Min(120, (url ?? "").Length)));
                return false;
            }
            // UseShellExecute must be true on .NET 8, where it defaults to false. Without it the
            // link would be started as a program instead of opened in the default browser.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception ex) { Jurnal.Scrie("paleta: n-am putut deschide browserul: " + ex.Message); return false; }
        }
    }
}

/*
 * Runs a Unity launcher window built with UI Toolkit. On enable it clones the Launcher layout,
 * reads the configuration and update key from Resources, shares one HttpClient between UpdateCore
 * and AccountService, and wires the controls. Update checks and sign-in run independently, setting
 * verified and session. Update re-evaluates Ready every frame, so Play is enabled only when the
 * install was verified online, the ticket is unexpired, no RangerClient process runs and no launch
 * is in progress. Launching re-verifies files, passes ticket and user to the client through
 * environment variables, then clears the session so the next launch needs a new sign-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NomadLauncher;
using UnityEngine;
using UnityEngine.UIElements;

namespace Ralvalia
{
    /// <summary>
    /// JsonUtility fills these public fields from the Configuration resource. apiBase must resolve
    /// to https, or AccountService refuses to authenticate.
    /// </summary>
    [Serializable]
    public sealed class LauncherConfiguration
    {
        public string apiBase = "https://nomad.example";
        public string updateBase = "https://nomad.example/updates/";
        public string channel = "PUBLIC TEST";
    }

    /// <summary>Loads the launcher UI Toolkit document, updates the game and opens the client.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class LauncherController : MonoBehaviour
    {
        /// <summary>
        /// Cancelled and disposed in OnDestroy. Sign-in timeouts and update cancellation are linked
        /// to its token and launch verification uses it directly, so pending work stops along with
        /// the component.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        VisualElement root;
        HttpClient http;
        UpdateCore updater;
        AccountService accounts;
        Installation installed;
        /// <summary>
        /// Recreated for each update check and cancelled by the Cancel button.
        /// </summary>
        CancellationTokenSource updateCancel;
        /// <summary>
        /// authBusy and updating block re-entrant sign-in and update runs. verified is true only
        /// after an online check, not after a fallback to the installed copy. launching keeps Play
        /// disabled while a start is in progress.
        /// </summary>
        bool register, authBusy, updating, verified, launching;
        AuthReply session;
        /// <summary>
        /// UTC deadline set 50 seconds after sign-in; Update logs out once it passes.
        /// </summary>
        DateTime expires;
        /// <summary>
        /// Measures elapsed download time for the MB/s figure, together with lastBytes, which
        /// records whether any bytes have been reported yet.
        /// </summary>
        Stopwatch downloadClock;
        long lastBytes;

        /// <summary>
        /// Read every frame by Update, so GameRunning enumerates processes once or more per frame.
        /// </summary>
        public bool Ready => verified && session != null && DateTime.UtcNow < expires && !GameRunning() && !launching;
        /// <summary>
        /// Per-user local application data folder plus NomadRanger, for example under
        /// %LOCALAPPDATA% on Windows.
        /// </summary>
        string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomadRanger");
        /// <summary>
        /// Lookup by element name; usable only after OnEnable has assigned root.
        /// </summary>
        T Q<T>(string name) where T : VisualElement => root.Q<T>(name);

        void OnEnable()
        {
            // Window size, frame rate and cursor settings apply only in a player build, leaving
            // the editor's game view untouched.
            if (!Application.isEditor)
            {
                Screen.SetResolution(900, 640, FullScreenMode.Windowed);
                Application.targetFrameRate = 30;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            root = GetComponent<UIDocument>().rootVisualElement;
            var tree = Resources.Load<VisualTreeAsset>("Ralvalia/Launcher");
            // Clearing first keeps a repeated OnEnable from stacking a second copy of the layout.
            root.Clear();
            tree.CloneTree(root);
            // Turns literal backslash-n sequences in label text into real line breaks.
            foreach (var label in root.Query<Label>().ToList())
                label.text = label.text.Replace("\\n", "\n");
            var backdrop = root.Q("backdrop");
            // DrawBackdrop repaints the backdrop whenever the element regenerates its mesh.
            backdrop.generateVisualContent += DrawBackdrop;

            var configuration = JsonUtility.FromJson<LauncherConfiguration>(
                Resources.Load<TextAsset>("Ralvalia/Configuration").text);
            // With redirects off, a 3xx reply is returned as is instead of being followed
            // elsewhere. The 20-minute timeout leaves room for large downloads, and sign-in
            // applies its own 30-second limit.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(20) };
            updater = new UpdateCore(InstallRoot, new Uri(configuration.updateBase),
                Resources.Load<TextAsset>("Ralvalia/UpdatePublicKey").text, http, GameRunning);
            // Both services share this client, which OnDestroy disposes.
            accounts = new AccountService(http, configuration);

            Q<Button>("close").clicked += () => Application.Quit();
            // These handlers start the async methods without awaiting them. Each method shows its
            // own outcome on the labels.
            Q<Button>("retry").clicked += () => CheckUpdates();
            Q<Button>("cancel").clicked += () => updateCancel?.Cancel();
            Q<Button>("sign-in").clicked += () => SignIn();
            Q<Button>("switch-auth").clicked += () => { register = !register; SetAuthView(); };
            Q<Button>("logout").clicked += Logout;
            Q<Button>("play").clicked += () => Launch();
            // When checked, the password and confirmation fields show plain text.
            Q<Toggle>("show-password").RegisterValueChangedCallback(e =>
            {
                Q<TextField>("password").isPasswordField = !e.newValue;
                Q<TextField>("confirm").isPasswordField = !e.newValue;
            });
            // SetValueWithoutNotify loads the saved preference without firing the save callback
            // registered next.
            Q<Toggle>("invert-y").SetValueWithoutNotify(PlayerPrefs.GetInt("Ranger.InvertMouseY", 0) == 1);
            Q<Toggle>("invert-y").RegisterValueChangedCallback(e =>
            {
                PlayerPrefs.SetInt("Ranger.InvertMouseY", e.newValue ? 1 : 0);
                PlayerPrefs.Save();
            });
            // Enter submits only while signed out with no request pending, and StopPropagation
            // stops the key from going further.
            root.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return && !authBusy && session == null)
                {
                    SignIn();
                    e.StopPropagation();
                }
            }, TrickleDown.NoTrickleDown);
            // Prefills the name saved after the last successful sign-in.
            Q<TextField>("username").value = PlayerPrefs.GetString("Ranger.PlayerName", "");
            SetAuthView();
            CheckUpdates();
            // CheckUpdates runs synchronously up to its first await, so by this point updating is
            // already true if a check started.
            Q<Button>("cancel").SetEnabled(updating);
        }

        /// <summary>
        /// Shows the confirmation field only in register mode, and swaps the form for Play and
        /// Logout once session is set. Call it after changing register or session.
        /// </summary>
        void SetAuthView()
        {
            Q<TextField>("confirm").style.display = register ? DisplayStyle.Flex : DisplayStyle.None;
            Q<Label>("auth-title").text = session != null ? session.name : register ? "Register" : "Login";
            Q<Button>("sign-in").text = register ? "CREEAZĂ CONT" : "LOGIN";
            Q<Button>("switch-auth").text = register ? "Ai deja cont? Login" : "Nu ai cont? Register";
            Q<Button>("play").style.display = session == null ? DisplayStyle.None : DisplayStyle.Flex;
            Q<Button>("logout").style.display = session == null ? DisplayStyle.None : DisplayStyle.Flex;
            root.Q("form").style.display = session == null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The success class follows whether a session exists rather than the message, so an error
        /// shown while signed in carries both classes.
        /// </summary>
        void AuthStatus(string message, bool error = false)
        {
            var label = Q<Label>("auth-status");
            label.text = message;
            label.EnableInClassList("error", error);
            label.EnableInClassList("success", session != null);
        }

        /// <summary>
        /// Validates input locally, then authenticates under a 30-second limit linked to the
        /// component lifetime. On success it stores a 50-second session and saves the name the
        /// server returned.
        /// </summary>
        async Task SignIn()
        {
            if (authBusy) return;
            var name = Q<TextField>("username").value.Trim();
            var password = Q<TextField>("password").value;
            // \A and \z anchor the whole string, so no trailing newline slips through. For
            // example, "ab" passes while "a" and "a b" fail.
            if (!Regex.IsMatch(name, @"\A[a-zA-Z0-9._-]{2,24}\z"))
            { AuthStatus("Nume: 2–24 caractere, litere, cifre, . _ -", true); return; }
            // Length is counted in UTF-16 characters.
            if (password.Length < 8 || password.Length > 128)
            { AuthStatus("Parola trebuie să aibă 8–128 caractere.", true); return; }
            if (register && password != Q<TextField>("confirm").value)
            { AuthStatus("Parolele nu coincid.", true); return; }

            authBusy = true;
            Q<Button>("sign-in").SetEnabled(false);
            Q<Button>("switch-auth").SetEnabled(false);
            AuthStatus("Se verifică identitatea…");
            try
            {
                // Either the 30-second timer or destruction of the component surfaces as
                // OperationCanceledException, which is reported as a timeout.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                session = await accounts.Authenticate(name, password, register, timeout.Token);
                // The local expiry starts when the reply arrives; nothing from the reply sets it.
                expires = DateTime.UtcNow.AddSeconds(50);
                PlayerPrefs.SetString("Ranger.PlayerName", session.name);
                PlayerPrefs.Save();
                // Clears both password fields once they are no longer needed.
                Q<TextField>("password").value = Q<TextField>("confirm").value = "";
                AuthStatus("Conectat.");
                SetAuthView();
            }
            catch (OperationCanceledException) { if (this) AuthStatus("Conectarea a expirat. Încearcă din nou.", true); }
            catch (InvalidOperationException ex) { if (this) AuthStatus(ex.Message, true); }
            catch (Exception) { if (this) AuthStatus("Server indisponibil. Verifică internetul și reîncearcă.", true); }
            finally
            {
                password = null;
                authBusy = false;
                // Unity's overloaded bool on this is false after destruction, so UI access is
                // skipped if the component died during the await.
                if (this) { Q<Button>("sign-in").SetEnabled(true); Q<Button>("switch-auth").SetEnabled(true); }
            }
        }

        /// <summary>
        /// Also called after a successful launch and on expiry. MinValue keeps Ready false.
        /// </summary>
        void Logout()
        {
            session = null;
            expires = DateTime.MinValue;
            SetAuthView();
            AuthStatus("Autentifică-te pentru a intra în joc.");
        }

        /// <summary>
        /// Refuses to start while a check is running or the client is open. Otherwise it runs
        /// UpdateCore on a thread-pool thread and maps the result onto the labels.
        /// </summary>
        public async Task CheckUpdates()
        {
            if (updating) return;
            if (GameRunning())
            {
                Q<Label>("update-status").text = "Jocul rulează deja";
                Q<Label>("transfer").text = "Închide jocul, apoi verifică din nou.";
                return;
            }
            updating = true;
            // Clearing verified for the whole check keeps Play disabled mid-update.
            verified = false;
            Q<Button>("retry").SetEnabled(false);
            Q<Button>("cancel").SetEnabled(true);
            // The previous source is disposed before being replaced.
            updateCancel?.Dispose();
            updateCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            downloadClock = Stopwatch.StartNew();
            lastBytes = 0;
            var existing = updater.FindInstalled();
            Q<Label>("installed").text = "INSTALAT   " + (existing?.Manifest.Version ?? "—");
            // Progress captures the main thread's synchronization context here, so callbacks may
            // touch UI elements even though UpdateAsync runs inside Task.Run.
            var progress = new Progress<UpdateProgress>(p =>
            {
                if (!this) return;
                Q<Label>("update-status").text = p.Stage;
                // Percentage of the total: for example, 30 MB of 120 MB gives 25. A zero Total
                // shows 0.
                Q<ProgressBar>("progress").value = p.Total > 0 ? (float)(100.0 * p.Bytes / p.Total) : 0;
                // The clock restarts at the first nonzero byte report, so time spent before the
                // download began doesn't lower the MB/s figure.
                if (p.Bytes > 0 && lastBytes == 0) downloadClock.Restart();
                lastBytes = p.Bytes;
                // The divisor is at least 0.1 s: for example, 5 MB after 0.05 s reports 50 MB/s
                // rather than 100.
                var speed = p.Bytes / Math.Max(.1, downloadClock.Elapsed.TotalSeconds);
                // 1048576 bytes is one mebibyte.
                Q<Label>("transfer").text = p.Total > 0
                    ? $"{p.Bytes / 1048576.0:0.0} / {p.Total / 1048576.0:0.0} MB   ·   {speed / 1048576.0:0.0} MB/s"
                    : "Verificare semnătură și integritate fișiere";
            });
            try
            {
                var result = await Task.Run(() => updater.UpdateAsync(progress, updateCancel.Token));
                if (!this) return;
                installed = result.Installed;
                // A result that fell back to the existing install counts as unverified, so Play
                // stays disabled until a later check succeeds.
                verified = !result.UsedInstalledVersion;
                Q<Label>("installed").text = "INSTALAT   " + installed.Manifest.Version;
                Q<Label>("latest").text = "DISPONIBIL   " + (verified ? installed.Manifest.Version : "indisponibil");
                Q<Label>("update-status").text = verified ? "Jocul este la zi." : "Serviciul de actualizare este indisponibil";
                Q<Label>("transfer").text = verified
                    ? "Integritate verificată · " + result.DownloadedFiles + " fișiere descărcate"
                    : "Reîncearcă verificarea înainte de joc.";
                Q<ProgressBar>("progress").value = verified ? 100 : 0;
            }
            catch (OperationCanceledException) { if (this) Q<Label>("update-status").text = "Actualizare anulată. Poți relua."; }
            catch (Exception) { if (this) { Q<Label>("update-status").text = "Actualizarea nu a reușit"; Q<Label>("transfer").text = "Verifică internetul, spațiul disponibil și accesul la folder. Apoi reîncearcă."; } }
            finally
            {
                // Always clears the guard, so Retry works again after success, cancellation or
                // failure.
                updating = false;
                if (this) { Q<Button>("retry").SetEnabled(true); Q<Button>("cancel").SetEnabled(false); }
            }
        }

        /// <summary>
        /// Re-checks file integrity and session expiry just before starting, because verification
        /// takes time and the session lasts only 50 seconds. Any failure lands in the catch and
        /// clears verified, which requires a new update check before Play is enabled.
        /// </summary>
        async Task Launch()
        {
            if (!Ready || installed == null) return;
            launching = true;
            try
            {
                if (!await Task.Run(() => updater.VerifyInstalled(installed, lifetime.Token))
                    || session == null || DateTime.UtcNow >= expires)
                    throw new InvalidOperationException();
                var startInfo = new ProcessStartInfo(Path.Combine(installed.Directory, installed.Manifest.Executable))
                {
                    WorkingDirectory = installed.Directory, UseShellExecute = false
                };
                // Ticket and user reach the child only through its environment.
                // EnvironmentVariables takes effect because UseShellExecute is false.
                startInfo.EnvironmentVariables["RALVALIA_GAME_TICKET"] = session.ticket;
                startInfo.EnvironmentVariables["RALVALIA_GAME_USER"] = session.name;
                startInfo.EnvironmentVariables["RALVALIA_INVERT_Y"] = Q<Toggle>("invert-y").value ? "1" : "0";
                // The Process object is disposed immediately. Later detection of the client relies
                // on GameRunning's lookup by name.
                Process.Start(startInfo)?.Dispose();
                // Logging out right after the start means each sign-in's ticket is handed to a
                // single launch.
                Logout();
                Q<Label>("update-status").text = "Jocul a fost pornit.";
            }
            catch (Exception) { AuthStatus("Pornirea nu a reușit. Verifică fișierele și autentifică-te din nou.", true); verified = false; }
            finally { launching = false; }
        }

        /// <summary>
        /// Matches by name alone, so any process called RangerClient that hasn't exited counts.
        /// Each handle examined in the loop is disposed by the using.
        /// </summary>
        public static bool GameRunning()
        {
            foreach (var process in Process.GetProcessesByName("RangerClient"))
                using (process)
                    if (!process.HasExited)
                        return true;
            return false;
        }

        /// <summary>
        /// Each frame this expires the session when due, then refreshes Play's enabled state and
        /// the readiness message.
        /// </summary>
        void Update()
        {
            if (root == null) return;
            // AuthStatus after Logout replaces Logout's prompt with the expiry message.
            if (session != null && DateTime.UtcNow >= expires) { Logout(); AuthStatus("Accesul a expirat. Autentifică-te din nou."); }
            Q<Button>("play").SetEnabled(Ready);
            Q<Label>("ready-message").text = Ready ? "Toate sistemele pregătite."
                : session == null ? "Conectează-te pentru decolare." : "Așteaptă finalizarea actualizării.";
        }

        /// <summary>
        /// Cancelling lifetime first stops linked sign-in, update and launch work before the shared
        /// HttpClient is disposed.
        /// </summary>
        void OnDestroy()
        {
            lifetime.Cancel();
            updateCancel?.Cancel();
            http?.Dispose();
            lifetime.Dispose();
        }

        /// <summary>
        /// Paints 32 translucent discs around two centers, largest first, so the low alpha builds
        /// up toward the centers. At height 640 the outermost blue disc has radius 32 × 640 × 0.022
        /// ≈ 450. Seven diagonal stripes are drawn on top.
        /// </summary>
        void DrawBackdrop(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var width = root.resolvedStyle.width;
            var height = root.resolvedStyle.height;
            for (var i = 32; i > 0; i--)
            {
                var radius = i * height * .022f; const float alpha = .006f;
                painter.fillColor = new Color(.12f, .45f, .65f, alpha);
                painter.BeginPath(); painter.Arc(new Vector2(width * .22f, height * .30f), radius, Angle.Turns(0), Angle.Turns(1)); painter.Fill();
                painter.fillColor = new Color(.72f, .32f, .10f, alpha);
                painter.BeginPath(); painter.Arc(new Vector2(width * .80f, height * .80f), radius * .8f, Angle.Turns(0), Angle.Turns(1)); painter.Fill();
            }
            for (var i = 0; i < 7; i++)
            {
                // x runs from −0.35 to 0.79 of the width in steps of 0.19, and each stripe shifts
                // 0.6 width to the right by the bottom edge, so the stripes span the whole window.
                var x = width * (i * .19f - .35f);
                painter.lineWidth = 14;
                painter.strokeColor = new Color(.35f, .51f, .60f, .035f);
                painter.BeginPath();
                painter.MoveTo(new Vector2(x, 0));
                painter.LineTo(new Vector2(x + width * .6f, height));
                painter.Stroke();
            }
        }
    }
}

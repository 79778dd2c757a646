/*
 * Runs scrcpy for one mirroring session and turns its log and exit code into a state and a user
 * message. Launch starts the process and hooks both output streams to OnLine. OnLine records the
 * fps, keeps the first hint and audio defect, and kills the process early when the audio codec or
 * the video tuning is refused. When the process ends, OnExit picks one path: relaunch with the
 * next codec, relaunch untuned, start ReconnectLoop, or settle on Stopped or Failed. All mutable
 * fields are guarded by gate, and Changed and Log may be raised on background threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Pelex.Core
{
    /// <summary>
    /// Uma execução do scrcpy. Cuida do processo, do ciclo de vida, da reconexão pela rede
    /// e da troca automática de codec; não sabe nada de janelas nem de formulários:
    /// quem exibe isso é quem usa esta classe.
    /// </summary>
    public sealed class MirrorSession
    {
        public MirrorRequest Request { get; private set; }
        public SessionState State { get; private set; }
        public string Message { get; private set; }          // a frase para o usuário

        public event Action<MirrorSession> Changed;         // estado ou mensagem mudaram
        public event Action<string> Log;                    // uma linha do log de depuração

        /// <summary>
        /// FPS que o próprio scrcpy informa pelo log; <c>null</c> sem processo ou quando a
        /// última informação passou de 3 s.
        /// </summary>
        public int? Fps
        {
            get
            {
                lock (gate)
                {
                    // lastFpsAt starts at DateTime.MinValue, so the property stays null until the
                    // first fps line arrives.
                    if (process == null || DateTime.UtcNow - lastFpsAt >= FpsValidFor)
                    {
                        return null;
                    }
                    return lastFps;
                }
            }
        }

        /// <summary>
        /// PID do scrcpy em execução, ou <c>0</c>.
        /// </summary>
        public int ProcessId
        {
            get
            {
                lock (gate)
                {
                    return process == null ? 0 : process.Id;
                }
            }
        }

        /// <summary>
        /// Janela principal do espelho, ou <see cref="IntPtr.Zero"/>. A lista do processo
        /// pode estar velha, por isso ela é atualizada antes.
        /// </summary>
        public IntPtr FindWindow()
        {
            lock (gate)
            {
                if (process == null)
                {
                    return IntPtr.Zero;
                }
                try
                {
                    // Process caches MainWindowHandle; Refresh discards the cache, so a window
                    // created after launch is found.
                    process.Refresh();
                    return process.MainWindowHandle;
                }
                catch (InvalidOperationException)
                {
                    return IntPtr.Zero;     // já morreu
                }
            }
        }

        // Um defeito de som reconhecido no log fica guardado para a janela.
        public bool HasAudioProblem { get { return audioProblem != null; } }

        /// <summary>Como o som está saindo, em uma frase para a janela.</summary>
        public string AudioDescription
        {
            get
            {
                if (audioProblem != null) return "Sem som";
                // codecIndex only advances after a refusal, so this names the codec the current
                // process actually uses.
                string name = codecs[codecIndex];
                if (name == "flac")
                {
                    return "FLAC, sem perdas";
                }
                if (name == "raw")
                {
                    return "PCM, sem perdas";
                }
                // Any name other than flac, raw or opus is labelled AAC.
                return (name == "opus" ? "Opus " : "AAC ") + MirrorArguments.AudioBitRateKbps(Request.Quality.Audio) + " kbps";
            }
        }

        public MirrorSession(string scrcpyPath, Adb adb, MirrorRequest request)
        {
            this.scrcpyPath = scrcpyPath;
            this.adb = adb;
            Request = request;
            // Ajustes de vídeo só quando o pedido os usa; uma recusa os desliga na repetição.
            tuned = MirrorArguments.CanTune(request);
            // codecIndex starts at 0, the first entry of this list.
            codecs = MirrorArguments.AudioCodecs(request.Mode, request.Quality.Audio);
            Message = "Iniciando...";
        }

        public bool IsActive { get { return State != SessionState.Stopped && State != SessionState.Failed; } }

        /// <summary>
        /// gate guards every mutable field below and is also taken by the Fps, ProcessId and
        /// FindWindow getters.
        /// </summary>
        private readonly object gate = new object();
        private readonly string scrcpyPath;
        private readonly Adb adb;
        private readonly string[] codecs;

        private Process process;
        private int codecIndex;
        /// <summary>
        /// reconnects persists across drops and resets only after a run longer than StableAfter.
        /// </summary>
        private int reconnects;
        /// <summary>
        /// launchedAt anchors both the 10 s refusal window and the 30 s stability check.
        /// </summary>
        private DateTime launchedAt;
        private int lastFps;
        private DateTime lastFpsAt;
        /// <summary>
        /// Once set, stopRequested is never cleared, so no later relaunch can start.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// tryNextCodec and tuningRefused mark a deliberate kill, and while either is set OnLine
        /// ignores further lines.
        /// </summary>
        private bool tryNextCodec;
        private bool tuned;
        private bool tuningRefused;
        /// <summary>
        /// wasRunning turns true at the first "INFO: Device:" line. It gates both the Running state
        /// and reconnection.
        /// </summary>
        private bool wasRunning;
        /// <summary>
        /// lastHint and audioProblem keep the first match per process and are cleared by Launch.
        /// </summary>
        private string lastHint;
        private string audioProblem;

        /// <summary>
        /// Refusals logged more than 10 s after launch are treated as ordinary failures, not
        /// retried. FpsLine captures one to four digits from lines such as "INFO: 60 fps".
        /// </summary>
        private static readonly TimeSpan EncoderCheckWindow = TimeSpan.FromSeconds(10);
        private static readonly Regex FpsLine = new Regex(@"^INFO: (\d{1,4}) fps\b");
        /// <summary>
        /// OnExit treats this exit code as a lost device. Only this code, on a network mode after
        /// the session was running, leads to reconnection.
        /// </summary>
        private const int ExitDisconnected = 2;
        private const int MaxReconnects = 5;
        // Uma sessão que ficou de pé este tempo sem cair recomeça a contar: do contrário 5
        // quedas espaçadas, ao longo de um dia, esgotariam o limite e só o encerramento
        // manual religaria a contagem.
        private static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(30);

        /// <summary>
        /// ReconnectLoop sleeps this long before every attempt, so five attempts take at least 10 s
        /// at the default.
        /// </summary>
        public int ReconnectDelayMs = 2000;
        private static readonly TimeSpan FpsValidFor = TimeSpan.FromSeconds(3);

        public void Start()
        {
            Launch();
        }

        // Sobe um processo novo do scrcpy; reutilizada a cada reconexão e a cada repetição do
        // codec de som. Retorna sem fazer nada se já houve um pedido de encerramento.
        private void Launch()
        {
            lock (gate)
            {
                if (stopRequested)
                {
                    return;
                }
                // Per-process flags are reset for the new process, while codecIndex, tuned and
                // reconnects carry over.
                tryNextCodec = tuningRefused = false;
                wasRunning = false;
                lastHint = null;
                audioProblem = null;     // a repetição recomeça sem defeito de som

                if (Request.Extras.Record)
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(Request.RecordFolder);
                }

                var args = MirrorArguments.Build(Request, codecs[codecIndex], DateTime.Now, tuned);
                WriteLog("> scrcpy " + CommandLine.Join(args));

                var start = ProcessRunner.HiddenStartInfo(scrcpyPath, args);
                start.WorkingDirectory = Path.GetDirectoryName(scrcpyPath);
                // scrcpy reads the ADB variable to find adb; here it points at the adb.exe beside
                // scrcpy.
                start.EnvironmentVariables["ADB"] = Path.Combine(start.WorkingDirectory, "adb.exe");

                var outDone = new ManualResetEventSlim(false);
                var errDone = new ManualResetEventSlim(false);
                var p = new Process { StartInfo = start };
                // A null Data marks the end of that stream. The handlers capture p so OnLine can
                // drop lines from a process that was replaced.
                p.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else OnLine(p, e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else OnLine(p, e.Data); };
                p.Start();
                // O scrcpy e o adb ganham prioridade no Windows.
                if (ProcessRunner.Prioritize(p))
                {
                    WriteLog("Prioridade no Windows: acima do normal.");
                }
                Task.Run(() => adb.Prioritize());
                // process is set before reading begins, so the first lines already pass OnLine's
                // source == process check.
                process = p;
                launchedAt = DateTime.UtcNow;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Espera o fim do processo e das duas leituras antes de tratar a saída.
                Task.Run(() =>
                {
                    // This wait runs outside the lock. Up to 1 s per stream lets the final log
                    // lines, often the hint, arrive before OnExit reads lastHint.
                    p.WaitForExit(int.MaxValue);
                    outDone.Wait(1000);
                    errDone.Wait(1000);
                    OnExit(p);
                });
            }
        }

        private void OnLine(Process source, string line)
        {
            // Linhas em branco não interessam.
            if (line.Trim().Length == 0)
            {
                return;
            }

            // O fps não vai para o log; fica guardado para a propriedade Fps.
            Match m = FpsLine.Match(line);
            // Fps lines return before WriteLog, so they never reach the Log event.
            if (m.Success)
            {
                lock (gate)
                {
                    if (source != process)
                    {
                        return;
                    }
                    lastFps = int.Parse(m.Groups[1].Value);
                    lastFpsAt = DateTime.UtcNow;
                }
                return;
            }

            // Every other line is logged, even one from a stale process, before the checks under
            // the lock.
            WriteLog(line);
            string audioProblem, hint;

            lock (gate)
            {
                if (source != process || tryNextCodec || tuningRefused)
                {
                    return;
                }

                // The audio retry needs another codec in the list and a failure within 10 s of
                // launch. With the last codec, the failure falls through to the hints instead.
                if (LogTranslator.IsAudioEncoderFailure(line)
                    && codecIndex + 1 < codecs.Length
                    && DateTime.UtcNow - launchedAt < EncoderCheckWindow)
                {
                    tryNextCodec = true;
                    // Kill only ends the process. OnExit, on the waiting thread, then sees
                    // tryNextCodec and relaunches with the next codec.
                    Kill(source);
                    return;
                }

                // A video refusal counts only while tuning is on, so the untuned retry cannot
                // loop.
                if (tuned && LogTranslator.IsVideoFailure(line) && DateTime.UtcNow - launchedAt < EncoderCheckWindow)
                {
                    tuningRefused = true;
                    Kill(source);
                    return;
                }

                audioProblem = LogTranslator.ExplainAudio(line);
                // Only the first audio defect is kept, so a later line cannot replace it.
                if (audioProblem != null && this.audioProblem == null)
                {
                    this.audioProblem = audioProblem;
                }

                hint = LogTranslator.Explain(line);
                if (hint != null && lastHint == null)
                {
                    lastHint = hint;
                }

                if (line.Contains("INFO: Device:"))
                {
                    wasRunning = true;
                }

                // Só depois de o aparelho aparecer no log a sessão está espelhando.
                if (!wasRunning)
                {
                    return;
                }
            }

            // This runs for every line after the device appears. SetState recomputes the message
            // and skips the event when nothing changed, so a newly found hint still shows.
            SetState(SessionState.Running, null);
        }

        private void OnExit(Process ended)
        {
            int code;
            bool tryNext, tryTuning, reconnect;

            lock (gate)
            {
                if (ended != process)
                {
                    // Um processo substituído terminou atrasado. O novo segue.
                    return;
                }

                // ExitCode must be read before Dispose.
                code = ended.ExitCode;
                ended.Dispose();
                process = null;

                // A stop request overrides any pending retry.
                tryNext = tryNextCodec && !stopRequested;
                if (tryNext)
                {
                    codecIndex++;
                }

                tryTuning = tuningRefused && !stopRequested;
                if (tryTuning)
                {
                    tuned = false;
                }

                // Reconnection follows only a drop with code 2 after the device appeared, and
                // never on USB.
                reconnect = !tryNext && !tryTuning && !stopRequested && wasRunning
                            && code == ExitDisconnected
                            && Request.Mode != ConnectionMode.Usb;

                // Example: a session that ran 45 s before dropping starts again at attempt 1,
                // while one that dropped after 10 s keeps its count.
                if (reconnect && DateTime.UtcNow - launchedAt > StableAfter)
                {
                    reconnects = 0;     // sessão que esteve estável: nova contagem
                }
            }

            // Retries take precedence over reconnection. Each relaunch runs on this exit thread
            // inside RunGuarded.
            if (tryNext)
            {
                WriteLog("Codec de som indisponível neste celular; tentando " + codecs[codecIndex] + ".");
                SetState(SessionState.Starting, "Ajustando o som para este celular...");
                RunGuarded(Launch);
                return;
            }

            if (tryTuning)
            {
                WriteLog("O ajuste de vídeo não funcionou neste celular; tentando sem ele.");
                SetState(SessionState.Starting, "Ajustando a imagem para este celular...");
                RunGuarded(Launch);
                return;
            }

            if (reconnect)
            {
                RunGuarded(ReconnectLoop);
                return;
            }

            // A stop request reports Stopped whatever the exit code was.
            if (stopRequested || code == 0)
            {
                SetState(SessionState.Stopped, "Encerrado");
            }
            else if (code == ExitDisconnected)
            {
                // Code 2 lands here on USB, or when the device never appeared.
                SetState(SessionState.Failed, "O celular foi desconectado.");
            }
            else
            {
                // The first hint from this process takes priority over the generic message with
                // the exit code.
                SetState(SessionState.Failed, lastHint ?? "O espelhamento parou (código " + code + "). Veja os detalhes abaixo.");
            }
        }

        private void ReconnectLoop()
        {
            // reconnects is shared with earlier drops, so after five attempts without a stable run
            // the loop gives up at once.
            while (reconnects < MaxReconnects)
            {
                reconnects++;
                SetState(SessionState.Reconnecting, "A rede caiu. Reconectando (" + reconnects + " de " + MaxReconnects + ")...");
                Thread.Sleep(ReconnectDelayMs);
                // Stop is checked after each sleep, so a stop during the wait ends the loop
                // without calling adb.
                if (stopRequested)
                {
                    SetState(SessionState.Stopped, "Encerrado");
                    return;
                }
                // On success, Launch starts a fresh process and returns, and a later drop comes
                // back through OnExit. A failed attempt loops to the next one.
                if (adb.Reconnect(Request.Serial))
                {
                    Launch();
                    return;
                }
            }
            SetState(SessionState.Failed, "A conexão caiu e o celular não voltou. Confira a rede e espelhe de novo.");
        }

        // Roda em thread de fundo: uma exceção ali derrubaria o programa, então vira falha da sessão.
        private void RunGuarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                // SetState accepts Failed here only while the session is still active.
                SetState(SessionState.Failed, "Erro ao reiniciar o espelhamento: " + ex.Message);
            }
        }

        /// <summary>Pedido de fim de sessão: fecha o scrcpy.</summary>
        public void Stop()
        {
            Process p;
            lock (gate)
            {
                // The flag is set under the lock, but the close and wait run outside it, since
                // OnExit needs gate to finish.
                stopRequested = true;
                p = process;
            }
            // With no process, for instance during a reconnect wait or a relaunch, the session is
            // reported Stopped here, and the flag keeps any later relaunch from starting.
            if (p == null)
            {
                SetState(SessionState.Stopped, "Encerrado");
                return;
            }
            try
            {
                p.Refresh();
                // Without a window, CloseMainWindow returns false and the process is killed at
                // once, as it also is when it outlasts 4 s. OnExit then reports Stopped because
                // stopRequested is set.
                if (!p.CloseMainWindow() || !p.WaitForExit(4000))
                {
                    Kill(p);
                }
            }
            catch (InvalidOperationException)
            {
                // o processo já terminou
            }
        }

        private static void Kill(Process p)
        {
            // Both exceptions are ignored: the process may already have exited or may refuse
            // termination.
            try { p.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }

        private void SetState(SessionState state, string message)
        {
            // O evento é levantado fora do gate.
            Action<MirrorSession> fanOut;

            lock (gate)
            {
                // After Stopped or Failed, only Stopped is accepted, so a late Running or
                // Reconnecting cannot revive a finished session.
                if (!IsActive && state != SessionState.Stopped)
                {
                    return;
                }
                if (state == SessionState.Running)
                {
                    // Running is dropped when a late line arrives after OnExit cleared process.
                    if (process == null)
                    {
                        return;
                    }
                    // Message priority is audio defect, then hint, then the codec in use. H.265 is
                    // named only while tuning is still on.
                    message = audioProblem
                              ?? lastHint
                              ?? (Request.Extras.AudioOnly ? "Espelhando"
                                  : "Espelhando em " + (tuned && Request.H265 ? "H.265" : "H.264"));
                }
                // An unchanged state and message raise no event.
                if (State == state && Message == message)
                {
                    return;
                }
                State = state;
                Message = message;
            }

            // The delegate is copied to a local so an unsubscribe on another thread cannot null it
            // between the check and the call. It is raised without gate, so handlers may read
            // properties or call Stop.
            fanOut = Changed;
            if (fanOut != null)
            {
                fanOut(this);
            }
        }

        private void WriteLog(string line)
        {
            // Launch calls this while holding gate, so a Log handler can run under the session's
            // lock.
            Action<string> fanOut = Log;
            if (fanOut != null)
            {
                fanOut(line);
            }
        }
    }
}

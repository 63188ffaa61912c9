/*
 * Produces speech audio from installed Windows voices by talking to a PowerShell helper process
 * over its standard streams. Start writes Script to disk, launches it and waits for its READY
 * line, while one background thread feeds each stdout line into m_lines and another drains stderr.
 * Voices and Speak each empty m_lines, send one tab-separated command, and wait with a timeout for
 * the next line; m_lock keeps one request in flight at a time. Speak's audio comes back as a WAV
 * file the helper writes, which is read and then deleted. Dispose sends QUIT and kills the helper
 * if it lingers.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FairyRace
{
    /// Windows speech through the voices Windows already has, via one long-lived PowerShell
    /// helper: WinRT speech when the helper can load it, the classic desktop engine otherwise.
    public class FefWinTts : IDisposable
    {
        /// <summary>
        /// The helper process; Kill and Dispose set it to null, which makes Alive false until Start
        /// runs again.
        /// </summary>
        private System.Diagnostics.Process m_proc;
        /// <summary>
        /// Queue of helper stdout lines, filled by the reader thread and taken by Next.
        /// </summary>
        private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
        /// <summary>
        /// Serializes Start, Voices and Speak, so a reply is read by the caller whose command
        /// produced it.
        /// </summary>
        private readonly object m_lock = new object();
        private string m_script;
        /// <summary>
        /// Reason for the most recent failure; each failing call overwrites it, and successful
        /// calls leave it as it was.
        /// </summary>
        public string LastError = "";

        public bool Alive => m_proc != null && !m_proc.HasExited;
        /// <summary>
        /// Checks the platform only; whether PowerShell is present is found out in Start.
        /// </summary>
        public static bool Supported => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // The whole helper, written to disk on start. TAB separates the fields, and the text rides
        // as base64, so quotes, newlines and accents need no quoting. `READY` reports whether WinRT
        // actually came up.
        public const string Script = @"
$ErrorActionPreference = 'Stop'
$winrt = $false
try {
  Add-Type -AssemblyName System.Runtime.WindowsRuntime
  $null = [Windows.Media.SpeechSynthesis.SpeechSynthesizer,Windows.Media.SpeechSynthesis,ContentType=WindowsRuntime]
  $null = [Windows.Storage.Streams.DataReader,Windows.Storage.Streams,ContentType=WindowsRuntime]
  $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
  $rt = New-Object Windows.Media.SpeechSynthesis.SpeechSynthesizer
  $winrt = $true
} catch { }
function Await($op, [Type]$t) { $task = $asTask.MakeGenericMethod($t).Invoke($null, @($op)); $null = $task.Wait(-1); return $task.Result }
$script:sapi = $null
function Sapi { if ($script:sapi -eq $null) { Add-Type -AssemblyName System.Speech; $script:sapi = New-Object System.Speech.Synthesis.SpeechSynthesizer }; return $script:sapi }
function RtVoices($tags) { foreach ($t in $tags) { $v = @([Windows.Media.SpeechSynthesis.SpeechSynthesizer]::AllVoices | Where-Object { $_.Language -like ($t + '*') }); if ($v.Count -gt 0) { return $v } }; return @() }
function SapiVoices($tags) { foreach ($t in $tags) { $v = @((Sapi).GetInstalledVoices() | Where-Object { $_.Enabled -and $_.VoiceInfo.Culture.Name -like ($t + '*') }); if ($v.Count -gt 0) { return $v } }; return @() }
function Pick($list, $gender, $index, $genderOf) {
  if ($list.Count -eq 0) { return $null }
  if ($gender) { $g = @($list | Where-Object { (& $genderOf $_) -eq $gender }); if ($g.Count -gt 0) { $list = $g } }
  return $list[[Math]::Abs($index) % $list.Count]
}
[Console]::Out.WriteLine('READY' + [char]9 + $winrt); [Console]::Out.Flush()
while ($true) {
  $line = [Console]::In.ReadLine()
  if ($line -eq $null) { break }
  $f = $line.Split([char]9)
  try {
    if ($f[0] -eq 'VOICES') {
      $tags = $f[1].Split(';'); $names = @()
      if ($winrt) { $names += @(RtVoices $tags | ForEach-Object { $_.DisplayName + ' (' + $_.Language + ', ' + $_.Gender + ')' }) }
      $names += @(SapiVoices $tags | ForEach-Object { $_.VoiceInfo.Name + ' (' + $_.VoiceInfo.Culture.Name + ', ' + $_.VoiceInfo.Gender + ', desktop)' })
      [Console]::Out.WriteLine('VOICES' + [char]9 + ($names -join '|'))
    } elseif ($f[0] -eq 'SPEAK') {
      $tags = $f[1].Split(';'); $rate = [double]::Parse($f[2], [Globalization.CultureInfo]::InvariantCulture); $out = $f[3]; $gender = $f[4]; $index = [int]$f[5]; $want = $f[6]
      $text = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($f[7]))
      $done = $false
      if ($winrt) {
        $list = @(RtVoices $tags)
        if ($want) { $w = @($list | Where-Object { $_.DisplayName -like ('*' + $want + '*') }); if ($w.Count -gt 0) { $list = $w } }
        $v = Pick $list $gender $index { param($x) [string]$x.Gender }
        if ($v -ne $null) {
          $rt.Voice = $v
          try { $rt.Options.SpeakingRate = $rate } catch { }
          $stream = Await ($rt.SynthesizeTextToStreamAsync($text)) ([Windows.Media.SpeechSynthesis.SpeechSynthesisStream])
          $size = [uint32]$stream.Size
          $reader = New-Object Windows.Storage.Streams.DataReader($stream.GetInputStreamAt(0))
          $null = Await ($reader.LoadAsync($size)) ([uint32])
          $bytes = New-Object byte[] $size
          $reader.ReadBytes($bytes)
          [IO.File]::WriteAllBytes($out, $bytes)
          $reader.Dispose(); $stream.Dispose()
          $done = $true
        }
      }
      if (-not $done) {
        $list = @(SapiVoices $tags)
        if ($want) { $w = @($list | Where-Object { $_.VoiceInfo.Name -like ('*' + $want + '*') }); if ($w.Count -gt 0) { $list = $w } }
        $sv = Pick $list $gender $index { param($x) [string]$x.VoiceInfo.Gender }
        if ($sv -ne $null) { $s = Sapi; $s.SelectVoice($sv.VoiceInfo.Name); $s.Rate = [int][Math]::Max(-10, [Math]::Min(10, [Math]::Round(($rate - 1.0) * 10))); $s.SetOutputToWaveFile($out); $s.Speak($text); $s.SetOutputToNull(); $done = $true }
      }
      if ($done) { [Console]::Out.WriteLine('OK' + [char]9 + $out) } else { [Console]::Out.WriteLine('NOVOICE' + [char]9 + $f[1]) }
    } elseif ($f[0] -eq 'QUIT') { break }
  } catch { [Console]::Out.WriteLine('ERR' + [char]9 + ($_.Exception.Message -replace '[\r\n\t]', ' ')) }
  [Console]::Out.Flush()
}
";

        /// Language code to Windows voice tags: the specific cultures first, then the neutral
        /// language, since Windows installs voices by culture.
        public static string[] Tags(string code)
        {
            // Any other code, null included, maps to English. The helper tries the tags in order
            // as prefixes and uses the first that matches a voice, e.g. "es-419" tries Mexican,
            // then US, then any Spanish voice.
            switch (code)
            {
                case "fr": return new[] { "fr-FR", "fr" };
                case "it": return new[] { "it-IT", "it" };
                case "de": return new[] { "de-DE", "de" };
                case "es": return new[] { "es-ES", "es" };
                case "es-419": return new[] { "es-MX", "es-US", "es" };
                case "ru": return new[] { "ru-RU", "ru" };
                case "pt-BR": return new[] { "pt-BR", "pt" };
                case "pl": return new[] { "pl-PL", "pl" };
                case "zh-Hans": return new[] { "zh-CN", "zh" };
                case "zh-Hant": return new[] { "zh-TW", "zh-HK", "zh" };
                case "ja": return new[] { "ja-JP", "ja" };
                case "ko": return new[] { "ko-KR", "ko" };
                default: return new[] { "en-US", "en-GB", "en" };
            }
        }

        public bool Start(string dir)
        {
            lock (m_lock)
            {
                // An already running helper is reused and the script is not rewritten.
                if (Alive) return true;
                if (!Supported) { LastError = "Windows voices need Windows."; return false; }
                try
                {
                    Directory.CreateDirectory(dir);
                    m_script = Path.Combine(dir, "fef-tts.ps1");
                    // Written with a UTF-8 byte order mark, which Windows PowerShell needs to read
                    // non-ASCII text in a script file correctly.
                    File.WriteAllText(m_script, Script, new UTF8Encoding(true));
                    var si = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                            "WindowsPowerShell", "v1.0", "powershell.exe"),
                        Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + m_script + "\"",
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    // Falls back to finding powershell.exe on PATH when the system copy is not at
                    // the expected place.
                    if (!File.Exists(si.FileName)) si.FileName = "powershell.exe";
                    m_proc = System.Diagnostics.Process.Start(si);
                    // The threads capture this local, so they keep reading the process they were
                    // made for even if m_proc is later replaced or cleared.
                    var proc = m_proc;
                    new Thread(() =>
                    {
                        // Ends when stdout closes at process exit; read errors end the thread
                        // quietly.
                        try
                        {
                            string l;
                            while ((l = proc.StandardOutput.ReadLine()) != null) m_lines.Add(l);
                        }
                        catch { }
                    }) { IsBackground = true, Name = "fef-tts-out" }.Start();
                    new Thread(() =>
                    {
                        // stderr is read and discarded so the helper cannot stall on a full error
                        // pipe.
                        try { while (proc.StandardError.ReadLine() != null) { } }
                        catch { }
                    }) { IsBackground = true, Name = "fef-tts-err" }.Start();
                    // 20 s allows for PowerShell start-up and the WinRT probe; the READY line also
                    // says whether WinRT loaded, but only its prefix is checked here.
                    string ready = Next(20000);
                    if (ready == null || !ready.StartsWith("READY"))
                    {
                        LastError = "the speech helper didn't start (" + (ready ?? "no answer") + ")";
                        // Killed before returning, so a helper that never answered does not keep
                        // running.
                        Kill();
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    LastError = e.GetType().Name + ": " + e.Message;
                    Kill();
                    return false;
                }
            }
        }

        private string Next(int ms)
        {
            string l;
            // Returns null when nothing arrives within ms milliseconds.
            return m_lines.TryTake(out l, ms) ? l : null;
        }

        /// The voices Windows has for the tags, as "Name (culture, gender)" (", desktop" for the
        /// classic engine).
        public System.Collections.Generic.List<string> Voices(string[] tags)
        {
            lock (m_lock)
            {
                if (!Alive) return new System.Collections.Generic.List<string>();
                string l;
                // Drops stale lines, such as a reply that arrived after an earlier timeout, so the
                // next line read answers this command.
                while (m_lines.TryTake(out l)) { }
                m_proc.StandardInput.WriteLine("VOICES\t" + string.Join(";", tags));
                m_proc.StandardInput.Flush();
                // On a timeout here the helper is left running, unlike in Speak.
                string res = Next(15000);
                if (res == null || !res.StartsWith("VOICES"))
                {
                    LastError = res ?? "no answer";
                    return new System.Collections.Generic.List<string>();
                }
                var f = res.Split('\t');
                // The reply is VOICES, a tab, then names joined by '|'; an empty name field gives
                // an empty list rather than one empty name.
                return f.Length > 1 && f[1].Length > 0 ? f[1].Split('|').ToList()
                    : new System.Collections.Generic.List<string>();
            }
        }

        public byte[] Speak(string[] tags, string text, float rate, string gender, int index, string want,
            string tempDir)
        {
            lock (m_lock)
            {
                if (!Alive) { LastError = "the speech helper isn't running"; return null; }
                // A GUID name keeps each output file distinct from any others in tempDir.
                string file = Path.Combine(tempDir, "tts-" + Guid.NewGuid().ToString("N") + ".wav");
                string l;
                while (m_lines.TryTake(out l)) { }
                // The text travels as base64 of its UTF-8 bytes, so tabs and newlines in it cannot
                // break the tab-separated command.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                // Field order must match the script's SPEAK parser: tags, rate, file, gender,
                // index, wanted name, text. Rate is formatted in the invariant culture to match
                // the helper's invariant parse, e.g. 1.5 becomes "1.50"; the classic engine maps
                // it to (rate - 1) × 10 clamped to -10..10, so 1.5 gives 5. index picks among the
                // matching voices modulo their count after the optional gender filter, e.g. 4
                // among 3 voices picks the second.
                m_proc.StandardInput.WriteLine(string.Join("\t",
                    "SPEAK", string.Join(";", tags), rate.ToString("0.00", CultureInfo.InvariantCulture),
                    file, gender ?? "", index.ToString(CultureInfo.InvariantCulture), (want ?? "").Replace("\t", " "),
                    b64));
                m_proc.StandardInput.Flush();
                // A minute allows for long text; no answer counts as a stuck helper, so it is
                // killed and the next call needs Start.
                string res = Next(60000);
                if (res == null) { LastError = "the speech helper didn't answer"; Kill(); return null; }
                // NOVOICE means no installed voice matched any tag; any other non-OK line, such as
                // ERR with an exception message, becomes LastError.
                if (res.StartsWith("NOVOICE")) { LastError = "no Windows voice for " + string.Join("/", tags); return null; }
                if (!res.StartsWith("OK")) { LastError = res; return null; }
                try
                {
                    // The helper writes OK only after writing the file, so the file is complete
                    // when it is read here.
                    byte[] data = File.ReadAllBytes(file);
                    File.Delete(file);
                    return data;
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    return null;
                }
            }
        }

        private void Kill()
        {
            // Errors while killing are ignored, and m_proc is cleared either way.
            try { if (m_proc != null && !m_proc.HasExited) m_proc.Kill(); }
            catch { }
            m_proc = null;
        }

        public void Dispose()
        {
            try
            {
                if (Alive)
                {
                    // QUIT lets the script leave its read loop; if the process has not exited
                    // after 1.5 s, it is killed.
                    m_proc.StandardInput.WriteLine("QUIT");
                    m_proc.StandardInput.Flush();
                    if (!m_proc.WaitForExit(1500)) Kill();
                }
            }
            catch { }
            // Cleared even if sending QUIT failed, so Alive reports false afterwards.
            m_proc = null;
        }
    }
}

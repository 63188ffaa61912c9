/*
 * Speaks sentences to WAV files through a single long-lived PowerShell helper that runs the
 * embedded script. Start writes the script to disk, launches it with redirected streams, and
 * starts two background threads. One thread queues stdout lines into m_lines, and the other
 * discards stderr. Start then waits for the READY line. Voices and Speak each hold m_lock, drain
 * stale lines, write one tab-separated command and wait for exactly one reply line. The replies
 * are VOICES, OK, NOVOICE or ERR. A timeout or failure kills the process, so Alive turns false and
 * Start can relaunch it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
  /// <summary>
  /// One persistent PowerShell process that turns a sentence into a WAV,
  /// using the Windows voices that are installed.
  ///
  /// The process is started once, and every sentence afterwards goes over
  /// its stdin.
  ///
  /// Two engines are used:
  ///   1. Windows.Media.SpeechSynthesis - the OneCore voices.
  ///   2. System.Speech, only when no OneCore voice matches - and then only
  ///      a voice whose culture really matches.
  /// </summary>
  public class FefWinTts : IDisposable
  {
    /// <summary>
    /// Null when not running; Kill and Dispose reset it.
    /// </summary>
    private Process m_proc;
    private string m_script;
    /// <summary>
    /// Filled only by the stdout reader thread and drained by Next and by the pre-command flushes.
    /// </summary>
    private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
    /// <summary>
    /// Serialises commands so each request is paired with the single reply line read right after
    /// it.
    /// </summary>
    private readonly object m_lock = new object();

    public bool Alive { get { return m_proc != null && !m_proc.HasExited; } }
    /// <summary>
    /// Overwritten by each failing call; successful calls leave the previous message in place.
    /// </summary>
    public string LastError = "";

    // StorageFile and IRandomAccessStream are WinRT interfaces, so
    // powershell needs System.Runtime.WindowsRuntime to see them at all.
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

    public static bool Supported
    {
      // Win32NT covers every NT-family Windows; other platforms cannot run the helper.
      get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
    }

    /// <summary>
    /// The culture tags a voice of this language can carry. Also the order
    /// that is looked in, best match first.
    /// </summary>
    public static string[] Tags(string code)
    {
      // The script matches each tag as a prefix and uses the first tag that yields any voice. For
      // es-419 it tries es-MX, then es-US, and only then any es voice. Unknown codes and null fall
      // to the English default.
      switch (code)
      {
        case "fr":    return new[] { "fr-FR", "fr" };
        case "it":    return new[] { "it-IT", "it" };
        case "de":    return new[] { "de-DE", "de" };
        case "es":    return new[] { "es-ES", "es" };
        case "es-419": return new[] { "es-MX", "es-US", "es" };
        case "ru":    return new[] { "ru-RU", "ru" };
        case "pt-BR": return new[] { "pt-BR", "pt" };
        case "pl":    return new[] { "pl-PL", "pl" };
        case "zh-Hans": return new[] { "zh-CN", "zh" };
        case "zh-Hant": return new[] { "zh-TW", "zh-HK", "zh" };
        case "ja":    return new[] { "ja-JP", "ja" };
        case "ko":    return new[] { "ko-KR", "ko" };
        default:      return new[] { "en-US", "en-GB", "en" };
      }
    }

    /// <summary>Start the helper. No-op when it is already running.</summary>
    public bool Start(string dir)
    {
      lock (m_lock)
      {
        if (Alive) return true;
        if (!Supported)
        {
          LastError = "Windows voices need Windows.";
          return false;
        }
        try
        {
          Directory.CreateDirectory(dir);
          m_script = Path.Combine(dir, "fef-tts.ps1");
          // The true argument makes the file start with a UTF-8 byte-order mark.
          File.WriteAllText(m_script, Script, new UTF8Encoding(true));
          var psi = new ProcessStartInfo
          {
            FileName = Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
            Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + m_script + "\"",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
          };
          // Not in the system folder: fall back to whatever is on the PATH.
          if (!File.Exists(psi.FileName)) psi.FileName = "powershell.exe";
          m_proc = Process.Start(psi);
          // The threads capture this local process, not the field, so they keep reading it even
          // after Kill nulls m_proc.
          var p = m_proc;
          new Thread(() =>
          {
            // The loop ends when stdout closes, that is, when the process exits.
            try { string l; while ((l = p.StandardOutput.ReadLine()) != null) m_lines.Add(l); }
            catch { }
          }) { IsBackground = true, Name = "fef-tts-out" }.Start();
          new Thread(() =>
          {
            // stderr is read and thrown away so a full pipe cannot block the script.
            try { while (p.StandardError.ReadLine() != null) { } }
            catch { }
          }) { IsBackground = true, Name = "fef-tts-err" }.Start();
          // Loading the speech assemblies can be slow, hence 20 s. The READY line also carries
          // whether the OneCore engine loaded, but only the prefix is checked.
          string ready = Next(20000);
          if (ready == null || !ready.StartsWith("READY"))
          {
            LastError = "the speech helper didn't start (" + (ready ?? "no answer") + ")";
            Kill();
            return false;
          }
          return true;
        }
        catch (Exception ex)
        {
          LastError = ex.GetType().Name + ": " + ex.Message;
          Kill();
          return false;
        }
      }
    }

    /// <summary>Every voice that matches these tags; may be empty.</summary>
    public List<string> Voices(string[] tags)
    {
      var lines = new string[0];
      lock (m_lock)
      {
        if (!Alive) return new List<string>();
        string drop;
        // Drops lines left from an earlier request that timed out, so the next line read answers
        // this command.
        while (m_lines.TryTake(out drop)) { }
        m_proc.StandardInput.WriteLine("VOICES\t" + string.Join(";", tags));
        m_proc.StandardInput.Flush();
        string l = Next(15000);
        if (l == null || !l.StartsWith("VOICES"))
        {
          LastError = l ?? "no answer";
          return new List<string>();
        }
        string[] f = l.Split('\t');
        // Voice descriptions are joined by '|' in the reply; an empty field yields an empty list.
        if (f.Length > 1 && f[1].Length > 0) lines = f[1].Split('|');
      }
      return lines.ToList();
    }

    /// <summary>
    /// The WAV bytes of this sentence. Null when the helper is gone or
    /// there is no voice; LastError says which.
    /// </summary>
    public byte[] Speak(string[] tags, string text, float rate, string gender, int index,
                        string want, string tempDir)
    {
      lock (m_lock)
      {
        if (!Alive)
        {
          LastError = "the speech helper isn't running";
          return null;
        }
        // A fresh GUID name per sentence keeps concurrent or leftover files from colliding.
        string path = Path.Combine(tempDir, "tts-" + Guid.NewGuid().ToString("N") + ".wav");
        string drop;
        while (m_lines.TryTake(out drop)) { }
        // Base64 keeps tabs and newlines in the sentence from splitting the tab-separated command
        // or ending the line early.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        // The field order must match what the script reads: tags, rate, output path, gender,
        // index, wanted name, text. The script picks among matching voices by absolute index
        // modulo count, so with 3 voices, index 5 selects the third. For the System.Speech
        // fallback a rate of 1.3 becomes round((1.3 - 1) * 10) = 3, clamped to -10..10.
        m_proc.StandardInput.WriteLine(string.Join("\t",
          "SPEAK", string.Join(";", tags), rate.ToString("0.00", CultureInfo.InvariantCulture),
          path, gender ?? "", index.ToString(CultureInfo.InvariantCulture),
          (want ?? "").Replace("\t", " "), b64));
        m_proc.StandardInput.Flush();
        // A sentence may take long to synthesize, so the wait is up to a minute. After that the
        // helper is killed rather than left out of step with its replies.
        string l = Next(60000);
        if (l == null)
        {
          LastError = "the speech helper didn't answer";
          Kill();
          return null;
        }
        if (l.StartsWith("NOVOICE"))
        {
          LastError = "no Windows voice for " + string.Join("/", tags);
          return null;
        }
        // Anything else, such as an ERR line carrying the script's exception message, is kept as
        // the error.
        if (!l.StartsWith("OK"))
        {
          LastError = l;
          return null;
        }
        try
        {
          byte[] wav = File.ReadAllBytes(path);
          // If reading fails, the file is not deleted.
          File.Delete(path);
          return wav;
        }
        catch (Exception ex)
        {
          LastError = ex.Message;
          return null;
        }
      }
    }

    private string Next(int ms)
    {
      string l;
      // Blocks up to ms milliseconds and returns null on timeout; it does not check whether the
      // process is still alive.
      return m_lines.TryTake(out l, ms) ? l : (string)null;
    }

    private void Kill()
    {
      try { if (m_proc != null && !m_proc.HasExited) m_proc.Kill(); }
      catch { }
      // Clearing the field makes Alive false, so the next Start launches a new helper.
      m_proc = null;
    }

    public void Dispose()
    {
      try
      {
        if (Alive)
        {
          // QUIT breaks the script's read loop so it can exit on its own; it is killed if it has
          // not exited within 1.5 s.
          m_proc.StandardInput.WriteLine("QUIT");
          m_proc.StandardInput.Flush();
          if (!m_proc.WaitForExit(1500)) Kill();
        }
      }
      catch { }
      m_proc = null;
    }
  }
}

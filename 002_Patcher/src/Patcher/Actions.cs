/*
 * Patches a Nintendo DS ROM that the user picks. It writes an embedded xdelta executable and patch
 * data into a temp folder, then runs the tool on a background task, which writes a "_patched" copy
 * next to the input file. ApplyPatch clears the shared global.enableInput flag while it works. The
 * cancel path, the write-failure path and the finished path each set the flag back. Sound pairs
 * the Vorbis data from the Audio helpers with an NAudio WaveOutEvent player. Its static methods
 * play, toggle, stop and fade that player and report its state.
 */
using System;
using System.Windows.Forms;
using FastBitmapLib;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NVorbis;

namespace Patcher
{
    class Actions
    {

        public static void ApplyPatch()
        {
            // Input stays off from here until one of the three exits below turns it back on.
            global.enableInput = false;
            OpenFileDialog fo = new OpenFileDialog();
            fo.Filter = "Nintendo DS file|*.nds";
            fo.Title = "Select your NDS METAL MAX 2 RELOADED ROM...";

            String selectedFile = "";

            if (fo.ShowDialog() == DialogResult.OK) {
                // The patch runs on a thread-pool task so the dialog call returns at once. The
                // message boxes below are shown from that task.
                Task TaskPatch = new Task(() =>
                {
                    selectedFile = fo.FileName;

                    // Clears a leftover temp folder from an earlier run, with the files in it. A
                    // failure is ignored, since the files are written over below.
                    if (Directory.Exists(global.xdeltaTmpDir))
                    {
                        try
                        {
                            Directory.Delete(global.xdeltaTmpDir, true);
                        }
                        catch
                        {
                        }
                    }

                    // The executable and the patch are written fresh each run. If either write
                    // fails, the user sees the error and nothing is patched.
                    Functions.CrearDirectorio(global.xdeltaTmpDir);
                    try
                    {
                        File.WriteAllBytes(global.xdeltaTmpFile, Properties.Resources.xdelta);
                        File.WriteAllBytes(global.xdeltaPatchFile, global.xdelta);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            ex.Message, "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        global.enableInput = true;
                        return;
                    }

                    string fileNameNoExt = Path.GetFileNameWithoutExtension(selectedFile);
                    string extNDS = Path.GetExtension(selectedFile);
                    string dirNDS = Path.GetDirectoryName(selectedFile);

                    // These are xdelta's decode (-d), force-overwrite (-f) and source (-s)
                    // switches, with source, patch and output paths quoted to allow spaces. For
                    // example, C:\roms\game.nds gives the output C:\roms\game_patched.nds.
                    string Args = "-d -f -s \"" + selectedFile + "\" \"" + global.xdeltaPatchFile + "\" \"" + Path.Combine(dirNDS, fileNameNoExt + "_patched" + extNDS) + "\"";

                    // If either temp file is missing, no process runs and no message appears.
                    // Control goes straight to re-enabling input.
                    if (File.Exists(global.xdeltaTmpFile) && File.Exists(global.xdeltaPatchFile))
                    {

                        Process myProcess = new Process();
                        myProcess.StartInfo.UseShellExecute = false;
                        myProcess.StartInfo.FileName = global.xdeltaTmpFile;
                        myProcess.StartInfo.Arguments = Args;
                        myProcess.StartInfo.CreateNoWindow = true;
                        myProcess.StartInfo.RedirectStandardError = true;
                        myProcess.Start();
                        // ReadToEnd blocks until the tool closes stderr. Any text it writes there
                        // counts as failure and becomes the error message. Empty stderr counts as
                        // success.
                        string error = myProcess.StandardError.ReadToEnd();
                        if (error == "")
                        {
                            MessageBox.Show(
                                "File patched successfully", "Success!",
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            MessageBox.Show(
                                error, "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        myProcess.WaitForExit();
                        myProcess.Dispose();

                        // The temp folder is removed after the tool exits. A delete failure is
                        // ignored, and the next run clears it again.
                        if (Directory.Exists(global.xdeltaTmpDir))
                        {
                            try
                            {
                                Directory.Delete(global.xdeltaTmpDir, true);
                            }
                            catch
                            {
                            }
                        }
                    }

                    global.enableInput = true;

                    return;


                });
                TaskPatch.Start();
            }
            else
            {
                global.enableInput = true;
            }


        }
    }

    public class Sound
    {
        /// <summary>
        /// Field initializers give every Sound non-null members before the constructor replaces
        /// AudioData and Wave.
        /// </summary>
        Audio.VorbisData AudioData = new Audio.VorbisData(new byte[0]);
        WaveOutEvent Wave = new WaveOutEvent();
        Audio.LoopInfo LoopInfo = new Audio.LoopInfo();

        public Sound(Byte[] audioData, bool loop = false)
        {
            AudioData = new Audio.VorbisData(audioData);
            Wave = Audio.LoadAudio(audioData, loop);
        }

        /// <summary>
        /// The Sound built here is not returned, so callers cannot pause, stop or fade it through
        /// the other methods.
        /// </summary>
        public static void Play(Byte[] audio, bool loop = false)
        {
            // The constructor is called without the loop flag, so its player is disposed and
            // replaced by one loaded with the caller's flag.
            Sound playingSound = new Sound(audio);
            playingSound.AudioData = new Audio.VorbisData(audio);
            playingSound.Wave.Dispose();
            playingSound.Wave = Audio.LoadAudio(audio, loop);

            // Empty or undecodable data leaves the player without a track, so nothing is played.
            if (playingSound.AudioData.Wave != null && playingSound.Wave.PlaybackState != PlaybackState.Playing)
            {

                // Loop info is fetched only when its Loops value differs from the requested flag.
                // It is passed by ref, so the call can update the sound's AudioData field in
                // place.
                if (playingSound.LoopInfo.Loops != loop)
                {
                    playingSound.LoopInfo = Audio.GetLoopInfo(ref playingSound.AudioData);
                }

                playingSound.Wave.Play();
            }
        }

        /// <summary>
        /// Toggles playback: starts or resumes when not playing, pauses when playing. A sound
        /// without a decoded track stays silent.
        /// </summary>
        public static void Play(Sound audio)
        {
            if (audio.AudioData.Wave == null)
            {
                return;
            }
            if (audio.Wave.PlaybackState != PlaybackState.Playing)
            {
                audio.Wave.Play();
            }
            else if (audio.Wave.PlaybackState == PlaybackState.Playing)
            {
                audio.Wave.Pause();
            }
        }

        /// <summary>
        /// Stopping a sound that is already stopped does nothing.
        /// </summary>
        public static void Stop(Sound audio)
        {
            if (audio.Wave.PlaybackState != PlaybackState.Stopped)
            {
                audio.Wave.Stop();
            }
        }

        /// <summary>
        /// Returns at once; the fade runs on a task. Before each 0.01 volume step, the loop counts
        /// up to time times 6,000,000 iterations, then sleeps 1 ms after the step. With time 0
        /// there is no count, so going from 0 to 0.5 takes 50 steps of about 1 ms each.
        /// </summary>
        public static void SetVolume(Sound audio, float newVolume, double time = 0)
        {
            Task TaskSetVolume = new Task(() =>
            {
                double cnt = 0;
                double delay = time * 6000000;
                while (true)
                {
                    if (cnt < delay)
                    {
                        cnt++;
                    }
                    else if (audio.Wave.Volume < newVolume)
                    {
                        // The last step snaps to newVolume instead of overshooting it, so the
                        // equality test can end the loop.
                        if (audio.Wave.Volume + 0.01f < newVolume)
                        {
                            audio.Wave.Volume += 0.01f;
                        }
                        else
                        {
                            audio.Wave.Volume = newVolume;
                        }
                        cnt = 0;
                        Thread.Sleep(1);
                    }
                    else if (audio.Wave.Volume > newVolume)
                    {
                        if (audio.Wave.Volume - 0.01f > newVolume)
                        {
                            audio.Wave.Volume -= 0.01f;
                        }
                        else
                        {
                            audio.Wave.Volume = newVolume;
                        }
                        cnt = 0;
                        Thread.Sleep(1);
                    }
                    else
                    {
                        break;
                    }
                }
                // Sets the exact target once the loop ends.
                audio.Wave.Volume = newVolume;
            });
            TaskSetVolume.Start();
        }

        /// <summary>
        /// Only the Playing state gives true; Paused and Stopped both give false.
        /// </summary>
        public static bool SoundIsPlaying(ref Sound audio)
        {
            return audio.Wave.PlaybackState == PlaybackState.Playing;
        }

        public static PlaybackState SoundState(ref Sound audio)
        {
            return audio.Wave.PlaybackState;
        }
    }
}

using System.Diagnostics;
using System.Net.Sockets;
using Android.Util;
using Exception = System.Exception;

namespace KioskAndroid.Utillity
{
    public class AudioPlayer
    {
        private PositionCheckerService.Activity Activity { set; get; }

        public AudioPlayer(PositionCheckerService.Activity activity)
        {
            Activity = activity;
        }

        public void Play(string file)
        {
            // Only the player whose owner matches the latest activity acts; the others drop the
            // request silently.
            if (Activity != PositionCheckerService.LatestActivity)
            {
                return;
            }

            Log.Debug(Constants.Tag, $"playing file {file}");

            // Expects one digit, one separator and then a name. For example, "3_GREEN.mp3" gives
            // volume 3 and the state "available". Volume 0 always means "off", and any name not
            // starting with GREEN means "busy". A non-digit first character or a string shorter
            // than two characters throws.
            var volume = int.Parse(file.Substring(0, 1));
            var rest = file.Substring(2);

            if (volume == 0)
            {
                ChangeLed("off", volume);
            }
            else if (rest.StartsWith("GREEN"))
            {
                ChangeLed("available", volume);
            }
            else
            {
                ChangeLed("busy", volume);
            }
        }

        private void ChangeLed(string status, int volume)
        {
            try
            {
                using (var client = new TcpClient("127.0.0.1", 5000))
                {
                    using (var stream = client.GetStream())
                    {
                        // Play passes only these three states; any other value would send no
                        // command but still wait for a reply.
                        switch (status)
                        {
                            case "busy":
                                var busyCommand = new byte[] { 9, 1, 0, 243, 1, 255, 0, 0, 5 };
                                stream.Write(busyCommand, 0, busyCommand.Length);
                                break;
                            case "available":
                                var availableCommand = new byte[] { 9, 1, 0, 243, 1, 0, 255, 0, 5 };
                                stream.Write(availableCommand, 0, availableCommand.Length);
                                break;
                            case "off":
                                var offCommand = new byte[] { 9, 1, 0, 243, 0, 255, 0, 0, 4 };
                                stream.Write(offCommand, 0, offCommand.Length);
                                break;
                        }
                        // The first reply byte gives a length, and up to that many further bytes
                        // are read and discarded.
                        var buffer = new byte[1];
                        stream.Read(buffer, 0, 1);
                        stream.Read(new byte[buffer[0]]);
                        client.Close();
                    }
                }
            }
            catch (System.Exception e)
            {
                // The fallback sound id comes from the state: busy uses volume + 6 and available
                // uses volume + 1, so volume 3 gives 9 and 4. Off always uses 1.
                switch (status)
                {
                    case "busy":
                        KioskActivity.KioskActivityInstance.LedSounds.Play(volume + 6, 1, 1, 1, 0, 1);
                        break;
                    case "available":
                        KioskActivity.KioskActivityInstance.LedSounds.Play(volume + 1, 1, 1, 1, 0, 1);
                        break;
                    case "off":
                        KioskActivity.KioskActivityInstance.LedSounds.Play(1, 1, 1, 1, 0, 1);
                        break;
                }
                Log.Info(Constants.Tag, "Play audio failed for philips. Played audio for regular android device instead.", e.Message);
                return;
            }           
        }
    }
}

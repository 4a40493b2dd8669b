// Stand-in for AudioImportLib (a mod that loads sound files, not here): reads a PCM WAV file into an AudioClip.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        public static AudioClip LoadAudioClip(string path)
        {
            using BinaryReader r = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("not a RIFF file: " + path);
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not a WAVE file: " + path);

            int channels = 0, rate = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    int format = r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                    r.ReadBytes(size - 16);
                    if (format != 1) throw new InvalidDataException("only PCM WAV is read: " + path);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || (bits != 8 && bits != 16 && bits != 24 && bits != 32))
                        throw new InvalidDataException("unsupported WAV format: " + path);
                    int bytesPerSample = bits / 8;
                    int count = size / bytesPerSample;
                    float[] data = new float[count];
                    for (int i = 0; i < count; i++) data[i] = ReadSample(r, bits);
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), count / channels, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                else
                {
                    r.ReadBytes(size + (size & 1));
                }
            }
            throw new InvalidDataException("no audio data in " + path);
        }

        private static float ReadSample(BinaryReader r, int bits)
        {
            switch (bits)
            {
                case 8: return (r.ReadByte() - 128) / 128f;
                case 16: return r.ReadInt16() / 32768f;
                case 24:
                    byte[] b = r.ReadBytes(3);
                    return ((b[2] << 24) | (b[1] << 16) | (b[0] << 8)) / 2147483648f;
                default: return r.ReadInt32() / 2147483648f;
            }
        }
    }
}

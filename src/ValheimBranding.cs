/*
 * Builds a Unity texture from an embedded alpha mask stored as Base64 text of raw deflate data.
 * LoadLogo decodes the text and inflates exactly Width*Height bytes, one per pixel. It then turns
 * each byte into a white pixel with that byte as alpha, flipping the rows so the first stored row
 * ends up at the top of the texture. The class keeps no state, so every call allocates and returns
 * a new Texture2D that the caller owns.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;
namespace WeltaVik
{
    /// <summary>
    /// Holds only constants and one loader, so the image size and the data must be kept in step by
    /// hand.
    /// </summary>
    internal static class ValheimBranding
    {
        /// <summary>
        /// Width and Height set how many bytes are inflated and how the flat buffer is split into
        /// rows: 346 * 81 = 28026 bytes, one per pixel.
        /// </summary>
        private const int Width = 346;
        private const int Height = 81;
        /// <summary>
        /// Once Base64-decoded and inflated, this data must give at least Width*Height bytes,
        /// stored one row after another. Any bytes after that count are never read.
        /// </summary>
        private const string CompressedAlpha = "7VwJVxXHEq7fwiayyaLIprIvCgoqChGIIiiggkEQN8R9gRjcQcWgCFExwQW3PNyXKKLRiBoXTBAVo6JGFERB63XPXO69M9M9M7yT985559w6WZjepru6uuqrqp4LYCELWchCFrKQhSxkIQtZyEIWspCFLMSmhw+6kdDHV9f/fIu4Sav5ZzSnNz2Sx5MWdpqROWeaT+jocAfZ9CTewkwJ1Z97bWBNgs4e67q/iB1qb966flpkdOtRZwsrZdTV8HMz5U2j/i4nU6a+pV1e33t6qvIJ7ZsZbWGkglr//Ei5VNiXPhV2kQ0GFUD+vTbcwkW+nv2qT33GFwVFvEOTErGzsJHH2Q0Ag/vSqaYkYZnI1/fkycvCRS5nAfpm2J32bEkVOlaTh4kWJnI52wkQ17depRWraMdx5M/s//IEI8f+k6OFyAvmr+7/n43kpIez1/s6qvuBRcWk34/kz9H/ZcaGX/vNll/r2LfB3lG9J1nIiDXb2GN4evhwjEycixN4B4yb6CI8Dueq0XuEQ7dgkFWfZrjj16WVghIBWKHWbhCrsDY7CPp7xOQfKFk4OnDgYO+ZjSxw0YUdD14+F5V5Z1tz4+NWLDcTGJOH8tbw/6GinHQb+ny4UH/hYevz+1f3lW/dU3Ok9tT5l6T0Zu8AcUpX54ORH2b0XNW1onSYt3gPUnkDYHmfOHswI+sQ4jryV5G0Yipi19vmjuame/XXhC1j0HH53JitYL+s1Xmp2imWONbt30WIxbn3zQrf/Xrsx9oLfzx597aro6OJlHw23/UzbWYDrDRV2NaZin9gTGylqfppmhqXTiO2gfVmzz4w1nur04w2QWSj5DuS2Gp6705e/+TQ871tLtrwXzMz6UFvs8fByurRTb21PZLyW4bSL2/uFW780zibv1/8UFkoOfku6Ua3Xjb0R0P5Oea8xvZ2m6HOJnsyB4CEvrgKG/09ihBLyV/TlZW+BIoJ7u88/gBzoFycW47qe+bABbHZj6zaALgi1u6WOzJGbr42l+tnp/6QwpjJ7u5izRnF2KKKqd/OnNbEWWK3WIBAdY8K0d0qvLgPnP3BYcRzUcsyOAuTxPfuVRkgfw3spW0WAqjFG3xyQh/TZkfY1WNEnbdYVjxS3I+dC8aND8vITgs1GfHco3GSo1kKgtT+oTDQBm3qtpQVogp6JCq0RVqMBejBEvDJ0O+jzp0B88g55tT6w3sDRlahLQnkrXhM6005iwM+kHPMqf3KOom85yxYe8tkivKlhAk0qsIkz8uoLmTM1BpOkPLSkBG/MwZ5UQaBpPYugKvq5JeEUHOYPig5Tzdnz0ZHt4oOsR+jNhVsKWN3qG9oHpzRYD4lq5bgXEQfslImFdt000EGyIrX+m7gjZ1VKnksiSOb8L2yWT8gjlCM3YEpJWWKupEYmhC7TcfkK2IhGfGKW6huxO921Db6E7bzqgPIruJnooWnqg0yGxbgK+13tSdEUfvkwa7d5fEjxeIO8l0bu5yiACbSlmrsqVXQjkuUrfpDFjZB2J1a12fKKV3rVznFoXujtjUCKtsNfqNzh+gV2elUDdGNYPaIg6144iZehvwilUFOQQ6iDdVo6n5Mfi6Vjun2zNq9m27QQ+krK14V/xPt9DWryyY386eC+4mfCGed5MBo9ajd5FAm3/4SPWO3YkrRRVid/fw2wFD1udeDS7+5iKFDkyp0cpZAkeUirHZh1FZ6BiF6TiNLi61XfW0qXb2WCXgzM5MGfdLY6mDnT3/iVaU2KAwvo2OPYnVx+M38adpR3+eYCY5yj2bLCOIIXT92pusBNMmqbt3I/IK319MXRGg4fDNC/QhQWuUff1pfWmBONkxETCZ/MZMQt2ya0N/WB/E7v3Mqsck66wJER81AEC5aQjbRcaUbs/bQ1ks0Yi/3L3dnH6ILH6e9luwSeIPpMFAu9Qdj9mDXhscfn2HCZJkaxm00chqCaAsaQHXt7UBf+AX/GjJi8U+6OFsOVjWi/h7IqJ2aF01Mgr/vfXzlsbScP8oiWIzoAT5anM2cT/2YfBc2+oOBeEppR9fF5NAJumivhfS8hGPAXa7HKwcXYw04CBDnslQi2v5G3AfQ0WFltUFj9K58ZyDQd2bIhAv6ZBbIhk3j1R5yu025nnAVcX5UNX+UxZCPOERTG8yBCdQYcaIaWwnrTyrjw0upHdBrj08RznrJ4dPewFIKV2k8r2TofvOanyeKMI2CYK2tW1crhBm+d/dfPk3HTJLcIVRl3mX+eFvwBRCveRTkctsthRhEP4VZl1M1jBOC62zaDEF4lHEebNx0ctavDJowhHEYfNYgDQmQw4k2h8yZFUfc5QkEyX7uAhimNfx1ciTL8WlIVOAZHZM5bgtn+dcS4kcdR+pC2kAXYlosX7+UOhDJDwRvLW2Ql6DCpH2Ri6g2kFNVJNlXXRmk2EoiUwwGHR3+HU6hOGcT4lF3s+Rrc4kYc13SjYna2YJdmUJUbsQAOKgd/w7arHrUthgqx9OI0G7XjVwbttZpGLbYagEXeDTAW+VtuwOTsY5uowwyhM9G7KeHs3Er2Ys5GLIAacB9JnQQR6VmhFGWC8kzkQbveY+I5GrKrCP18O9i7VDH1Ieac6n+ipzPi9zqghhRGUSPCke8Fxn3M6/hBgLOXmrL1WunYBXOHhw7hUZT5JipJimP4g45hSkHSOFwti5kHo23QC5EI9YHGps0rqDeNAGeaZ8wQQt10VA0UeDZiMOd4eEArbbbAa7xl7rCrQHFAMh2+zp8kwtcG7bMeiDiSO0kQKSdCmd3+gfhCQC5G1Hu7cvotJkxTtJsNmeP+mRipBC9httkmg2GkFxN4iOxeaM1kvogzemnZQt+GDE3+b9qNE3wUVUG1R69lQcTMmjc+KsUXriCYppZmlPrzBhAR+QEcQ/EhuBpZcqmoh9Q/05mWpGBb1NnsVdz0j9XkFnihA/9iJfixTb2WyYhQRL0xaTbcIjVVjdVBNbUCPHWZxotswgu5wdeBy2Zjoa4YsIyomB+pYE6TlSb7tB4zZndjIWWT3wLEWPLSpZQMIZSQR6EWMsSlCxiaRka+V+DZ4kyS4zUiU8YfzdTwDuD6wxQZC5QYKPDFdkQBQMEZxPWa7i4w2iWTqX+jrGyzG81fo7gZoEEzmofp/o44sXMTeIhETIIIxK5g44dbl5Cc2OsnFzSTPiAvsry016zROGEPLB9ipfGCWmecWG9Aj6NvMALknXYyD0wnFhBCtuvqrYjs0uh54+PkrYYQWWqbSd94rB2KsDnHu2JVbvBHhTDPzNONtypv3TicFn1+ZYrjTSP055KXsgIsK8D+PhYcC9yn3f9svOGkO+azNyaaYTpjFDoEddZKCbjyeaXvsCEw840APYTzjFYPuFQ6LliWJM5behZbBJ2Q40mUe2oUp+O5pJTheQg17FbZoCPHjRPtmYn7lz66q8bzx6/a33fLaa9hP80nJ4fCC7IsJHEn++5AwXSBCUzZ5WcQzgbzgiiOc7BPKMInMTWDHpsxvR0GA8LnbyeCwFB28dkRGqvNKwaslRcIoCnZiL/bZhND66HPDaknQ4jUYfMzieqikwr5t0XbH/f2v3p7bU2/Ho64uMHB8RQFipD00As+d93R6wt9otYsGLlztXFK8vzNrL1/fhZRH8xEMpG6xxjis4XJj3A0f0Ej6zXGR8MX/S6z0udpjs3CbZa7X5XyS/Bj9RGdDCvtFkKFfjGNYiZNiHnCWhAQAtsFxPOvjEfNOMgkaW9RmZYISMsQs7dyzZfPcsevxAusxa00WoRphjjzbDxxmaiFaLarpu0Yodezpalg5MIQNSy44vy1B3yDa9lotPWsZSTWiAnicqsVi6ebMuSI2oNuucry4hf/8cjaVH4JGbv0G1QfAlY+qQAQ3sfvMG28uYCgErT0m2hSS9n434DB9iH6RA4dCa/VYDTQtWsYLfETNhEwVxsdJ1cxmo6Ul886hxx6w7IyrzdA53FMFMiQSoZjMUA/H5HUerPGH5gC3zDcmbW2i75y8/M2K7/cjfI5o0pQeMFt3QH0zrjwY5apyjgc9aWGE21ASNllUQrPW1ZNZYZpSXr7O7UnhbR23ll3NrVAK1RymJikk4rAzUPsxgj7IcUVhhqGeQ0Gv0PWzreu0MHzDJ//eDnD6DDBxOWUEU8uWsYAxCRqoaqvqhEke8rwXAV1gW5s6wHYcid+9rTIhpl1Q98TwHgCSNaRmzbGcZnPmyhmM1KfC+ElHumFB0xP/F49rJE6Pd1kx3UdYvRt9UNIFqIkC3jNCH+4ihU8TsCzKbuFzR7YQpd9KeNgt5jcbb6nPa0hhJ/h/8lFdnJZkaKiWjIPbv1Htbsi0xMGH7JLPU2AmD775ulUt2h9wXwLIVA4c9ItiE5mNmAuotX+MpgHJygkCu0uPa94bKPkNlNL40EZ0YWlRyOqovaszo9H2bxcz41RN04MHHHgaP6Vm0P6Q2M4lkQcV4C48ET55oVTHRb/hJAM/NsQI4U0i8UQAz7shVx8u1wP7f/EGgPhfDuT9h4ODdxwlJjhK2TjMsIgA8nvk2d9qxWET27nVtL/K/HjEQOEfI9p/Rx1hnGnGTKbMiPMpsoyeHuCk25xTGKrIAdFVXBXrPddIL416OKlo0j8NRR6RbQi2XJYSzO/nBTe1LEeKzax609BPCCEU8pAti9Qt+iB8HEY0w/xv2ITClJ7nvcs5n0ArQxY+/R+o663EhOrkMii7GeqjgpDH5h484SrGB9I0J0YUWT9qSIa160Sc33be3HDButn6pv0Q4woYqp2mC/jNUSOgNfU/9F743zB4KIraVxEEbtz0Sj43Y12BDMKW+xY1yqIEbhsg5ISDRcFR8bkJW9ZuQHiYI4pe+mta0TZLBukEYDEPXLT9mXwhw6eTednH1DAd8xCrELlJURJTTvwO0bAXm8yu2dcWBfzjjm11GXNigtUWvQw0iZkAVvydFruWN3MQp9BB9lmFR7mVEqLKbYYKDOd+y6C9RIsSvPkwOClSrIoK2KV/dqPw0Vy2gMkYqP2nMiol31PUF7XCvcNoqJumqy+GNKr21kUO/WTuEfWx+QhlB+l2DRGVDUBpoXu2RQGrcx6xaSs8eXMXceDqdU2QpgLbdh5BCXXOF0iDaNRSDx1k3AS54TbdAVzURdOybzVylNiZSy/JUkD3uZKL++JY35LG8G0MzpG+k21ZQ76LKY3zq95jOvAObt4XggxIPomSbECaRxS4Dae2o7bDTKV3bwg5+QzPrCfV0gnOVy9qFkFXZwpUf02yU019HxDOfLIINruO4R0edj9HJ2gHAtU8gLyT2beFCTSoLI1LDpTUbecixRME85jN0mCS+cWa3C2aFdDEy53Al+4SV4LkpX0R+OvBXiADKZBTiqdrsoBTa/EXWVThLu2ZxfIapBCX1D/lGDXB7reHXk2Od8Hqa4ilkKEJnPZqz5eyIBytYC72LXaMHQsNyL65x7TxUowaCOXrDjISjz6kRTf8u5JirQHCggOsreXxV1SNCjEOx8o2yXSKxgK3+Y0VBuz6uj7vfDCoVYEKs2nHkTog2lDgh8ywf9AeDGAtGz+sGWdGaHRPxWKrJeEMa6UTgAQqKEbeVQLpSpfwHez8tXCna3BhPEwriERnNCKl6+vbf696UblfHC08SyJSnAdqLXMoyUmcZjW1SQQ85lRvH6b2ASM/s3TP5JolMATFjL0AZf262OEGIbHCoMeR3F6GY8Cg5e3o7SY5YZQ3R5neLY+490h1N8Vy4fLhzW8JzD5GkgongWhwuKzkQjlxCheildOkD9PBUttJqVEdheCP2HAKyQp4KSxCSwVFcVrZLNglKy1VYfxtfPRloS1pGihmdd/P3kt9SpSR2Acv2R7ecWz9eyTpsWdqugeWp3TxbIN/iEm9W3rhJw6ZUVP6FW7j+7Q857rgonirCOdRPt7D5nF/K2NYb7f26+EwICR605iSjeOTMj1xnx1wtB+cHF+tDDUWqR7eKU7i1iKJTL24GeymMPLzfIbFiqGzQe5w4yYeaXq2rIjtiZJOKE2ErA+ykf8QabsO05d7HjS/N7xs8EeUDhM753mwznmhnFV+cLPMm8cOxY42/mmXEFVC9dNr5u3iAh7SOhMjj+Dbhys95ORYmvvwd24NkoKDKWjKX3DSZRwUkzGfPI4WIRm/rbHcH5qvFJ8u8H4p2vMI/L1AkAd2/NgZ/+hV29K3+lyD70j29rLQbeNweLHVpaDT6wGQXezM50gVjDmDeFj79fVlfk5iojbk8nlrWkEYW4RuaqhDg8/kYJkExqpXheB/VHkzhJgn4Onh4hw5WIhdgwqrtNYbMZ9nCRH0LPJjhprRpnvWLofbzNQtqql9I2U0QLaS0vsf353tyJ5SuZyVWb4HYsSB9JjTGDsrIcXghA5qBUktdubJ8MThty04omRCtil5LwXsVMfAYD3eXmOQnuChqZ5yIvy7wvfhe0nqcLXD0HBcjKVtAI66dO0Z81xn2D8Wuuszj5NBI0ofIxmc/V5OTNu9pvJw0zmoTk2CkrWVYdVkv9nk2I3ZCOvmDVxXCpsbAc/56aFkTsnjkU296ATzhTuSu1IHgEiRAV4nfQsMo8tPgWMR52LE6sZ4fvssQvhjuxOJl3m9La0zeSETYGP3qXbVivcckQ76mwNwd3lOEiYgcjOrjq/NY54WrZgs9/XDPwv3/O1HZkgn8niZ07a/iYeZwPnO+WN43ES43NNNGcnwDzTfMbeu4O8hNs6cESn0T8mNnje784NKHmFMStQkx2RCqyPkauJ/0EQRv0+3v6nQiLXJ19QxVgWnjncQFM9YYf4O8a9gAbOldPNaR6R7O+X6X0xBi0T2zAfb1LOsNFEkYElIr41GRE9qJ0qnn4sdz0keQyNKjKFbh1QZiKajLlCY/gvTlmn/a0vDTy23gFbORSxs8EIE43Ad0idjLAwccjRGH/7Gm3ebT9FLFggScEcUQWj4GdUciczX/XwkhRKPlOQhCSIzibv/RNxliKLM4+UjoJ2cf3wYbbAD0a19hM+bGLsg2IED/aKl4l8S0UnmfWDbk7xnKd+vv4KzGbGJaZAdb+IkSvJQ7TY/jfkT38/5Oz80B/pSJZOVOIXBCX3Z0eltH0BpblZw/7TA7Ky6MBQsz3uUHD0qvpQ9DCqD4R75shwQ+7IJhuB+Ha+54FFmb1hax5PzDmSeFWSguNhrgL/k2LhVn/EAl3cu+XWXmKsYppZRaW/EMkYIKFz4RQkz39kQcL/Sf0bw==";
        /// <summary>
        /// Throws FormatException if the text is not valid Base64 and InvalidDataException if the
        /// stream ends early, so callers get either a complete texture or an exception.
        /// </summary>
        internal static Texture2D LoadLogo()
        {
            byte[] compressed = Convert.FromBase64String(CompressedAlpha);
            // The buffer size is fixed by the constants rather than by the stream, so the stream
            // length never changes the texture size.
            byte[] alpha = new byte[Width * Height];
            // DeflateStream reads raw deflate, so the data must have no zlib or gzip header around
            // it.
            using (MemoryStream input = new MemoryStream(compressed))
            using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
            {
                int offset = 0;
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // into the rest of the buffer until every pixel has a value.
                while (offset < alpha.Length)
                {
                    int read = deflate.Read(alpha, offset, alpha.Length - offset);
                    // A zero read means the stream ended before the buffer was full. Throwing here
                    // stops the missing tail from silently turning into transparent pixels.
                    if (read <= 0) throw new InvalidDataException("Incomplete brand image");
                    offset += read;
                }
            }
            // RGBA32 with mipmaps off. The pixel array below must match this size exactly.
            Texture2D result = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[alpha.Length];
            // Unity pixel arrays start at the bottom row, so stored row r goes to row Height-1-r.
            // With Height 81, stored row 0 lands at offset 80*346 = 27680, and stored row 80 lands
            // at offset 0.
            for (int source=0;source<Height;source++)
                for (int x=0;x<Width;x++)
                    pixels[(Height-1-source)*Width+x] = new Color32(255,255,255,alpha[source*Width+x]);
            // SetPixels32 needs an array of exactly Width*Height entries, which alpha.Length
            // provides.
            result.SetPixels32(pixels);
            // Apply uploads the pixels without building mipmaps. The true argument makes the
            // texture non-readable, so later SetPixels or GetPixels calls on it fail.
            result.Apply(false,true);
            // Bilinear filtering smooths the edges when the texture is drawn larger or smaller
            // than its size.
            result.filterMode = FilterMode.Bilinear;
            // Clamp stops samples near one border from wrapping around and picking up pixels from
            // the opposite edge.
            result.wrapMode = TextureWrapMode.Clamp;
            return result;
        }
    }
}

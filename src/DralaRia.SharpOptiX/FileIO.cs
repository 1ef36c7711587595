using System;
using System.IO;
using System.Linq;
using System.Text;
using Bitmap = System.Drawing.Bitmap;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Key for one face-vertex reference, holding vertex, texture and normal indices. Any index may
    /// be null when the reference leaves it out; two nulls compare equal.
    /// </summary>
    struct Token
    {
        public uint? vtx;
        public uint? tex;
        public uint? normal;

        public Token(uint? vtx, uint? tex, uint? normal)
        {
            this.vtx = vtx;
            this.tex = tex;
            this.normal = normal;
        }

        /// <summary>
        /// Equal only when all three indices match, null included, so a reference with a texture
        /// index never equals one without.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Token)
            {
                Token t2 = (Token)obj,
                      t1 = this;
                return t1.vtx == t2.vtx && t1.tex == t2.tex && t1.normal == t2.normal;
            }
            return false;
        }

        /// <summary>
        /// Folds the fields in a fixed order, so swapped indices give a different hash. A null
        /// field adds zero.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -667606083;
            hashCode = hashCode * -1521134295 + vtx.GetHashCode();
            hashCode = hashCode * -1521134295 + tex.GetHashCode();
            hashCode = hashCode * -1521134295 + normal.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Lets a token be unpacked as var (v, t, n) = token.
        /// </summary>
        public void Deconstruct(out uint? vtx, out uint? tex, out uint? normal)
        {
            vtx = this.vtx;
            tex = this.tex;
            normal = this.normal;
        }
    }

    public static class FileIO
    {
        /*
         * Returns a System.Uri if “fileName” is a valid file or url, null if not.
         */
        public static Uri GetUri(string fileName)
        {
            //Is it null?
            if (fileName == null)
            {
                return null;
            }

            try
            {
                //Is it already a valid uri like:
                //http://host.example/afile.obj
                // or file:///c:/path/afile.obj

                Uri uri; // Definition of URI
                // TryCreate Creates a URI with tests for validity -- 
                // may chnage from being relative to being absolute.
                if (Uri.TryCreate(fileName, UriKind.Absolute, out uri))
                {
                    // Other absolute schemes are not returned here; the string is retried below as
                    // a file path.
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        return uri;
                    }
                }

                //Is it a relative file that already exists?
                //(Make a Uri using the current working dir.)
                fileName = Path.IsPathRooted(fileName)
                    ? fileName
                    : Environment.CurrentDirectory + @"\" + fileName;

                // A rooted local path parses as a file URI. Only that scheme is accepted, and the
                // file is not checked for existence.
                if (Uri.TryCreate(fileName, UriKind.Absolute, out uri))
                {
                    if (uri.Scheme  == Uri.UriSchemeFile)
                    {
                        return uri;
                    }
                }
            }
            catch
            {
                // An exception while building the path or URI is reported as null, the same as an
                // invalid name.
                return null;
            }

            //All bets are off...it is not a valid file or url
            return null;
        }

        /*
         * Returns a StreamReader for “fileName” if it is a valid file or url, an empty reader if not.
         */
        public static StreamReader GetStreamReader(string fileName)
        {
            Uri uri = GetUri(fileName);
            if (uri != null)
            {
                if (uri.Scheme == Uri.UriSchemeFile)
                {
                    // Existence is only tested here, so a missing file falls through to the empty
                    // reader rather than throwing.
                    if (File.Exists(fileName))
                    {
                        return File.OpenText(fileName);
                    }
                }
                else
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    using (System.Net.WebClient Client = new System.Net.WebClient())
                    {
                        byte[] bytes = null;
                        try
                        {
                            // The whole response is held in memory. A failed download yields an
                            // empty stream, not an exception.
                            bytes = Client.DownloadData(uri);
                        }
                        catch
                        {
                            bytes = new byte[0]; // empty steam in case of error
                        }
                        return new StreamReader(new MemoryStream(bytes));
                    }
                }
            }
            // Callers always get a reader. An invalid name reads as an empty stream, never as
            // null.
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(@"")));
        }
    }
}

// Stand-in for Tastybits Native Gallery (Tastybits.NativeGallery): the device photo picker. The
// "user's pick" is the file the host names in PickedFile (example program, tests); null or empty
// means the user closed the picker without picking.
using System;
using System.IO;
using UnityEngine;

namespace Tastybits.NativeGallery
{
    public enum ExifOrientation { Undefined = 0, Normal = 1 }

    public class NativeGalleryController : MonoBehaviour
    {
        /// <summary>Host only: the file the user picks next.</summary>
        public static string PickedFile;

        static NativeGalleryController inst;

        public bool isVideoAllowed;

        static NativeGalleryController()
        {
            Host.Reset += () => PickedFile = null;
        }

        public static NativeGalleryController instance
        {
            get
            {
                if (inst == null)
                {
                    inst = new GameObject("NativeGalleryController").AddComponent<NativeGalleryController>();
                    DontDestroyOnLoad(inst.gameObject);
                }
                return inst;
            }
        }

        /// <summary>
        /// The callback runs on the next frame, as the picker answers after the gallery closes. A
        /// picked image comes as a texture; a video (when allowed) as a request for its file. The
        /// orientation is Normal: the stand-in reads no EXIF data.
        /// </summary>
        public static void OpenGallery(Action<Texture2D, WWW, ExifOrientation> callback)
        {
            instance.StartCoroutine(Pick(instance.isVideoAllowed, PickedFile, callback));
        }

        static System.Collections.IEnumerator Pick(bool videoAllowed, string path, Action<Texture2D, WWW, ExifOrientation> callback)
        {
            yield return null;
            Texture2D tex = null;
            WWW video = null;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mp4" || ext == ".mov" || ext == ".3gp")
                {
                    if (videoAllowed) video = new WWW("file://" + Path.GetFullPath(path));
                }
                else
                {
                    tex = new Texture2D(2, 2);
                    if (!tex.LoadImage(File.ReadAllBytes(path))) tex = null;
                }
            }
            Debug.Log("NativeGallery: picked " + (tex != null || video != null ? path : "nothing"));
            callback(tex, video, ExifOrientation.Normal);
        }
    }
}

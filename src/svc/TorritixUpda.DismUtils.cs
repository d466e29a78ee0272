/*
 * Wraps DISM image mount and unmount so each reports true or false instead of throwing. Each call
 * initializes the DISM API, does its single operation and shuts the API down in finally, so calls
 * share no session. Failures are logged through LogWrapper with the paths involved.
 */
using System;
using System.IO;
using Microsoft.Dism;

namespace utilities
{
    public class DismUtils
    {
        public static readonly DismUtils Instance = new DismUtils();

        public bool MountImage(string imagePath, string mountPath, bool readOnly, int imageIndex, DismProgressCallback progressCallback, object userData)
        {
            try
            {
                // DISM mounts into an existing folder
                Directory.CreateDirectory(mountPath);
                // Initialize sits inside the try, so a failure there is also logged and returned
                // as false.
                DismApi.Initialize(DismLogLevel.LogErrors);
                DismApi.MountImage(imagePath, mountPath, imageIndex, readOnly, progressCallback, userData);
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("MountImage {0} @ {1}: {2}", imagePath, mountPath, e));
                return false;
            }
            finally
            {
                DismApi.Shutdown();
            }
        }

        public bool UnmountImage(string mountPath, bool commitChanges, DismProgressCallback progressCallback, object userData)
        {
            try
            {
                DismApi.Initialize(DismLogLevel.LogErrors);
                // commitChanges true writes changes in the mount folder back to the image; false
                // discards them.
                DismApi.UnmountImage(mountPath, commitChanges, progressCallback, userData);
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("UnmountImage @ {0}: {1}", mountPath, e));
                return false;
            }
            finally
            {
                DismApi.Shutdown();
            }
        }
    }
}

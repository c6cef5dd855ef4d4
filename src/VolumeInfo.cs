/*
 * Holds the identity, capacity, and media file counts and sizes of one device volume, raising
 * PropertyChanged only when VolumeCapacityDescription changes. Equality and hashing rest on Uri
 * alone, so two instances with the same Uri are equal whatever their other values.
 * IsOnExternalHardDisk maps the volume Uri to a local path and checks the Windows drive type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DeviceConnectorLib;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.DeviceManagerLibrary
{
    public class VolumeInfo : INotifyPropertyChanged
    {
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsOnExternalHardDisk
        {
            get
            {
                try
                {
                    // The volume Uri is mapped to a file Uri and its local path handed to
                    // DriveInfo; any exception on the way is traced and reported as false.
                    Uri volumePhysicalUri = VolumeIdPathMapper.TranslateToFileUri(this.Uri);
                    DriveInfo drive = new DriveInfo(volumePhysicalUri.LocalPath);

                    // Only DriveType.Fixed gives true; removable, network and other drives give
                    // false.
                    return (drive.DriveType == DriveType.Fixed);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                    return false;
                }
            }
        }

        public long TotalSpace { get; set; }

        public long FreeSpace { get; set; }

        public string VolumeDescription { get; set; }

        private string volumeCapacityDescription;
        public string VolumeCapacityDescription
        {
            get { return this.volumeCapacityDescription; }
            set { this.volumeCapacityDescription = value; this.ReportPropertyChanged("VolumeCapacityDescription"); }
        }

        public string VolumeName { get; set; }

        public bool IsDeviceFixedMemory { get; set; }

        public long PKDrive { get; set; }

        public long ImageFilesCount { get; set; }

        public long MusicFilesCount { get; set; }

        public long VideoFilesCount { get; set; }

        public long ImageFilesSize { get; set; }

        public long MusicFilesSize { get; set; }

        public long VideoFilesSize { get; set; }

        public long OtherFilesSize
        {
            get
            {
                // The part of TotalSpace that is neither media nor free. Example: total 100,
                // images 20, music 10, videos 5 and free 40 give 25. The result goes negative when
                // the parts exceed the total, and checked turns an overflow into an
                // OverflowException instead of a wrapped value.
                return checked((TotalSpace - ImageFilesSize) - MusicFilesSize - VideoFilesSize - FreeSpace);
            }
        }

        public Uri Uri { get; set; }

        public Uri FilePath { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised here only by the VolumeCapacityDescription setter; the other settable properties
        /// notify nothing.
        /// </summary>
        protected void ReportPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        private NMDevVolumeType volumeInfoType;
        public NMDevVolumeType VolumeInfoType
        {
            get
            {
                return volumeInfoType;
            }
            internal set
            {
                volumeInfoType = value;
            }
        }

        private bool isWritable;
        public bool IsWritable
        {
            get { return this.isWritable; }
            internal set { this.isWritable = value; }
        }

        public bool Equals(Uri uri)
        {
            // Uri's equality operator compares by value, and two null Uris compare equal.
            return this.Uri == uri;
        }

        public override bool Equals(Object obj)
        {
            VolumeInfo other = obj as VolumeInfo;
            if (other == null)
            {
                return false;
            }
            return Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes only Uri to match the Uri-based equality; a null Uri hashes to 0.
            return this.Uri == null ? 0 : this.Uri.GetHashCode();
        }

        public bool Equals(VolumeInfo volumeInfo)
        {
            if (volumeInfo == null)
            {
                // Unlike Equals(object), which returns false for null, this overload throws.
                throw new ArgumentNullException("volumeInfo");
            }
            return this.Uri == volumeInfo.Uri;
        }

        public string VolumeDisplayName { get; set; }
    }
}

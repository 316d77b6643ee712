/*
 * Wraps a 64-bit file flag word and exposes selected bits as boolean properties. The ulong
 * constructor stores the word and derives each boolean from its bit. Every setter writes its
 * boolean and sets or clears the matching bit, so Flags and the properties stay in step as long as
 * changes go through the setters. Bits without a property are kept in the word untouched and come
 * back out through Flags. The parameterless constructor starts with an all-clear word and every
 * boolean false.
 */
using System;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Nothing here is static, so each instance owns its own word, and two instances built from the
    /// same value change independently.
    /// </summary>
    public class FileFlags
    {
        /// <summary>
        /// Flags names, do not change ordering
        /// More flags can be added in the future
        /// </summary>
        [Flags]
        public enum FlagsNumbers : ulong
        {
            /// <summary>
            /// Zero sets no bit, so and-ing any word with it yields 0 and it cannot be tested or
            /// stored like the other members.
            /// </summary>
            Flat = 0,
            /// <summary>
            /// Every later member is a distinct power of two, doubling at each step, so members
            /// combine with bitwise OR without overlapping; for example Compressed | Encrypted is
            /// 6.
            /// </summary>
            Folder = 1,
            Compressed = 2, 
            Encrypted = 4,
            Deleted = 8,
            WebHidden = 16,
            WebDeleted = 32,
            BlockLevel = 64,
            HasThumb = 128,
            SmallThumb = 256,
            LargeThumb = 512,
            BlockSource = 1024,
            CalVersion = 2048,
            Desktop = 4096,
            Music = 8192,
            Videos = 16384,
            Pictures = 32768,
            Documents = 65536,
            Network = 131072,
            ColdStorage = 262144,
            S3Storage = 524288,
            WebUpload = 1048576,
            CESP = 2097152,
            HybridEnabled = 4194304,
            RSyncDelta = 8388608,
            MissingFile = 16777216,
            HasTranscode = 33554432,
            OCR = 67108864,
            MediumThumb = 134217728,
            TranscodingPending = 268435456,
            CroppedThumb = 536870912,
            HDTranscoding = 1073741824,
            /// <summary>
            /// 2147483648 is 2^31, the highest single bit that fits in 32 bits; the ulong base type
            /// is what lets the following members go beyond it.
            /// </summary>
            FHDTranscoding = 2147483648,
            /// <summary>
            /// 4294967296 is 2^32 and needs the 64-bit base type; an unchecked cast of the word to
            /// a 32-bit type would drop this bit and every higher one.
            /// </summary>
            PermanentDeleted = 4294967296,
            VirusRenameFile = 8589934592,
            XCeedCompressed = 17179869184,
            RestoreSkipNonRanged = 34359738368,
            RestoreSkipRanged = 68719476736,
            // A block-level delta still being made; no producer sets it yet.
            DeltaInProgress = 137438953472
        }

        /// <summary>
        /// The packed word returned by Flags; each setter changes exactly one bit of it.
        /// </summary>
        private ulong flags;
        /// <summary>
        /// Cached booleans read by the getters. Each mirrors one bit of flags, is filled in by the
        /// ulong constructor and is updated only by its own setter. Bits such as Desktop or
        /// PermanentDeleted have no boolean here and live only in flags.
        /// </summary>
        private bool isFlat, isFolder, isCompressed, isXCeedCompressed, isEncrypted, isDeleted, isWebHidden, isWebDeleted, isBlockLevel, isHasThumb, isSmallThumb, isLargeThumb, isBlockSource, isRsync, isColdStorage, isHybrid, isOCR;



        /// <summary>
        /// Keeps the whole word, so bits with no property survive a round trip through Flags.
        /// Example: 70 (64 + 4 + 2) makes IsBlockLevel, IsEncrypted and IsCompressed true and the
        /// rest false.
        /// </summary>
        public FileFlags(ulong flags)
        {
            this.flags = flags;
            // Goes through the IsCompressed setter rather than the field. OR-ing a bit the word
            // already holds, or clearing one it lacks, leaves the word unchanged, so the result
            // matches a direct field assignment.
            IsCompressed   =   Convert.ToBoolean( flags & (ulong) FlagsNumbers.Compressed);
            // Convert.ToBoolean on a ulong is true for any nonzero value, so each masked result
            // becomes true exactly when its bit is set.
            isXCeedCompressed = Convert.ToBoolean(flags & (ulong)FlagsNumbers.XCeedCompressed);
            isEncrypted    =   Convert.ToBoolean( flags & (ulong) FlagsNumbers.Encrypted);
            isWebHidden    =  Convert.ToBoolean( flags & (ulong) FlagsNumbers.WebHidden);
            isBlockLevel   =   Convert.ToBoolean( flags & (ulong) FlagsNumbers.BlockLevel);
            isFlat         =   Convert.ToBoolean( flags & (ulong) FlagsNumbers.Flat);
            isFolder       =   Convert.ToBoolean( flags & (ulong) FlagsNumbers.Folder);
            isHasThumb     =    Convert.ToBoolean( flags & (ulong) FlagsNumbers.HasThumb);
            isSmallThumb   =     Convert.ToBoolean( flags & (ulong) FlagsNumbers.SmallThumb);
            isLargeThumb   =    Convert.ToBoolean( flags & (ulong) FlagsNumbers.LargeThumb);
            isBlockSource  =     Convert.ToBoolean( flags & (ulong) FlagsNumbers.BlockSource);
            isRsync        =     Convert.ToBoolean( flags & (ulong) FlagsNumbers.RSyncDelta);
            isWebDeleted    =   Convert.ToBoolean(flags & (ulong)FlagsNumbers.WebDeleted);
            isColdStorage  =  Convert.ToBoolean(flags & (ulong)FlagsNumbers.ColdStorage);
            isOCR          = Convert.ToBoolean(flags & (ulong)FlagsNumbers.OCR);
            isDeleted      = Convert.ToBoolean(flags & (ulong)FlagsNumbers.Deleted);
            isHybrid       = Convert.ToBoolean(flags & (ulong)FlagsNumbers.HybridEnabled);
  
        }

        /// <summary>
        /// Matches an all-zero word, because every boolean field keeps its default of false.
        /// </summary>
        public FileFlags()
        {
            flags = 0;
        }



        /// <summary>
        /// Read-only, so the word can change only through the constructor or the boolean setters.
        /// </summary>
        public ulong Flags
        {
            get { return flags; }
        }

        /// <summary>
        /// Every property below follows one pattern. The setter stores the boolean, then ORs the
        /// bit in when true, or ANDs with its complement when false, leaving all other bits alone.
        /// Example: with flags 6, setting IsCompressed to false gives 6 &amp; ~2 = 4.
        /// </summary>
        public bool IsCompressed
        {
            get { return isCompressed; }
            set {
                isCompressed = value;
                if (isCompressed)
                    flags =  flags |   (ulong)FlagsNumbers.Compressed;
                else
                    flags = flags & ~((ulong)FlagsNumbers.Compressed);
            }
        }

        /// <summary>
        /// The mask here is 2^34. Because the complement is taken as a 64-bit ulong, clearing this
        /// bit keeps every other bit, high or low.
        /// </summary>
        public bool IsXCeedCompressed
        {
            get { return isXCeedCompressed; }
            set
            {
                isXCeedCompressed = value;
                if (isXCeedCompressed)
                    flags = flags | (ulong)FlagsNumbers.XCeedCompressed;
                else
                    flags = flags & ~((ulong)FlagsNumbers.XCeedCompressed);
            }
        }
        public bool IsColdStorage
        {
            get { return isColdStorage; }
            set
            {
                isColdStorage = value;
                if (isColdStorage)
                    flags = flags | (ulong)FlagsNumbers.ColdStorage;
                else
                    flags = flags & ~((ulong)FlagsNumbers.ColdStorage);
            }
        }

        public bool IsOCR
        {
            get { return isOCR; }
            set
            {
                isOCR = value;
                if (isOCR)
                    flags = flags | (ulong)FlagsNumbers.OCR;
                else
                    flags = flags & ~((ulong)FlagsNumbers.OCR);
            }
        }

        public bool IsFolder
        {
            get { return isFolder; }
            set
            {
                isFolder = value;
                if (isFolder)
                    flags = flags | (ulong)FlagsNumbers.Folder;
                else
                    flags = flags & ~((ulong)FlagsNumbers.Folder);
            }
        }

        public bool IsFlat
        {
            get { return isFlat; }
            set
            {
                isFlat = value;
                if (isFlat)
                    flags = flags | (ulong)FlagsNumbers.Flat;
                else
                    flags = flags & ~((ulong)FlagsNumbers.Flat);
            }
        }

        public bool IsEncrypted
        {
            get { return isEncrypted; }
            set
            {
                isEncrypted = value;
                if (isEncrypted)
                    flags = flags | (ulong)FlagsNumbers.Encrypted;
                else
                    flags = flags & ~((ulong)FlagsNumbers.Encrypted);
            }
        }

        public bool IsWebHidden
        {
            get { return isWebHidden; }
            set
            {
                isWebHidden = value;
                if (isWebHidden)
                    flags = flags | (ulong)FlagsNumbers.WebHidden;
                else
                    flags = flags & ~((ulong)FlagsNumbers.WebHidden);
            }
        }

        public bool IsDeleted
        {
            get { return isDeleted; }
            set
            {
                isDeleted = value;
                if (isDeleted)
                    flags = flags | (ulong)FlagsNumbers.Deleted;
                else
                    flags = flags & ~((ulong)FlagsNumbers.Deleted);
            }
        }

        public bool IsBlockLevel
        {
            get { return isBlockLevel; }
            set
            {
                isBlockLevel = value;
                if (isBlockLevel)
                    flags = flags | (ulong)FlagsNumbers.BlockLevel;
                else
                    flags = flags & ~((ulong)FlagsNumbers.BlockLevel);
            }
        }

        public bool IsHasThumb
        {
            get { return isHasThumb; }
            set
            {
                isHasThumb = value;
                if (isHasThumb)
                    flags = flags | (ulong)FlagsNumbers.HasThumb;
                else
                    flags = flags & ~((ulong)FlagsNumbers.HasThumb);
            }
        }

        public bool IsLargeThumb
        {
            get { return isLargeThumb; }
            set
            {
                isLargeThumb = value;
                if (isLargeThumb)
                    flags = flags | (ulong)FlagsNumbers.LargeThumb;
                else
                    flags = flags & ~((ulong)FlagsNumbers.LargeThumb);
            }
        }

        public bool IsSmallThumb
        {
            get { return isSmallThumb; }
            set
            {
                isSmallThumb = value;
                if (isSmallThumb)
                    flags = flags | (ulong)FlagsNumbers.SmallThumb;
                else
                    flags = flags & ~((ulong)FlagsNumbers.SmallThumb);
            }
        }


        /// <summary>
        /// The property name differs from the member it maps to, which is RSyncDelta (8388608).
        /// </summary>
        public bool IsRSync
        {
            get { return isRsync; }
            set
            {
                isRsync = value;
                if (isRsync)
                    flags = flags | (ulong)FlagsNumbers.RSyncDelta;
                else
                    flags = flags & ~((ulong)FlagsNumbers.RSyncDelta);
            }
        }

        public bool IsBlockSource
        {
            get { return isBlockSource; }
            set
            {
                isBlockSource = value;
                if (isBlockSource)
                    flags = flags | (ulong)FlagsNumbers.BlockSource;
                else
                    flags = flags & ~((ulong)FlagsNumbers.BlockSource);
            }
        }

        public bool IsWebDeleted
        {
            get { return isWebDeleted; }
            set
            {
                isWebDeleted = value;
                if (isWebDeleted)
                    flags = flags | (ulong)FlagsNumbers.WebDeleted;
                else
                    flags = flags & ~((ulong)FlagsNumbers.WebDeleted);
            }
        }

        /// <summary>
        /// Maps to the HybridEnabled member (4194304).
        /// </summary>
        public bool IsHybrid
        {
            get { return isHybrid; }
            set
            {
                isHybrid = value;
                if (isHybrid)
                    flags = flags | (ulong)FlagsNumbers.HybridEnabled;
                else
                    flags = flags & ~((ulong)FlagsNumbers.HybridEnabled);
            }
        }
    }
}

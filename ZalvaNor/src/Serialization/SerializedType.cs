using System;
using System.Collections.Generic;

namespace ZalvaNor.Serialization {
    /// <summary>
    /// Type of information to be serialized. Available types of information are limited to a set of numerical, string, time and geometric types, and an abstraction of a byte data array.
    /// </summary>
	public enum SerializedType:byte {
        /// <summary>
        /// Unknown or unspecified serialized type.
        /// </summary>
		Unknown = 0,

        /// <summary>
        /// A 'raw', unstructured array of bytes.
        /// </summary>
        Raw = 1,

        #region Numeric
        /// <summary>
        /// Boolean type.
        /// </summary>
        Boolean = 2,

        /// <summary>
        /// 8-bit integer (byte) type.
        /// </summary>
        Int8,

        /// <summary>
        /// 16-bit integer type.
        /// </summary>
        Int16,

        /// <summary>
        /// 32-bit (4 byte) integer type.
        /// </summary>
        Int32,

        /// <summary>
        /// 64-bit (8 byte) signed integer type.
        /// </summary>
        Int64,

        /// <summary>
        /// Unsigned 8-bit integer (byte) type.
        /// </summary>
        UInt8,

        /// <summary>
        /// Unsigned 16-bit integer type.
        /// </summary>
        UInt16,

        /// <summary>
        /// 32-bit (4 byte) unsigned integer type.
        /// </summary>
        UInt32,

        /// <summary>
        /// 64-bit (8 byte) unsigned integer type.
        /// </summary>
        UInt64,

        /// <summary>
        /// Single precision floating point number.
        /// </summary>
        Float,

        /// <summary>
        /// Double precision floating point number.
        /// </summary>
        Double,
        #endregion
        #region Structural
        /// <summary>
        /// a Unicode character with 16-bit encoding.
        /// </summary>
        Char,

        /// <summary>
        /// A UTF8 character string.
        /// </summary>
        String,

        /// <summary>
        /// Value representing an instance in time. Includes the time of day as part of the value. Does not include time zone or daylight savings time offsets.
        /// </summary>
        DateTime,

        /// <summary>
        /// Value representing a continuous timespan. 
        /// </summary>
        TimeSpan,

        /// <summary>
        /// Vector of three single precision floating point numbers.
        /// </summary>
        Vector3,

        /// <summary>
        /// Vector of four single precision floating point numbers.
        /// </summary>
        Vector4,

        /// <summary>
        /// Quaternion of four single precision floating point numbers.
        /// </summary>
        Quaternion,

        /// <summary>
        /// Matrix containing 16 single precision floating point numbers.
        /// </summary>
        Matrix4x4,

        /// <summary>
        /// Transform containing a 16 single precision floating point number matrix, plus a 3 single precision floating point number offset vector.
        /// </summary>
        Transform,

        /// <summary>
        /// Semantic Version number of 3 integer numbers specifying the major version, minor version and build number.
        /// </summary>
        Version,

        /// <summary>
        /// Array segment of 8-bit integers (bytes).
        /// </summary>
        ArraySegmentByte,
        #endregion
        #region Application 
        /// <summary>
        /// GameObject used in a Phantom Table game.
        /// </summary>
        PhantomObject = 30,

        /// <summary>
        /// Client connected to a Phantom Table game.
        /// </summary>
        PhantomClient,

        /// <summary>
        /// User connected to a Phantom Table game.
        /// </summary>
        PhantomUser,

        /// <summary>
        /// Network information for a Phantom Table client and/or user.
        /// </summary>
        ServerInformation = 33,
        #endregion
        #region BelvoraAnalyticsDatabase
        /// <summary>
        /// License for a Belvora Analytics Database user who operates a Unity updater application.
        /// </summary>
		BelvoraLauncherLicense = 50,

        /// <summary>
        /// License for a Belvora Analytics Database user who operates a Unity game application.
        /// </summary>
		BelvoraGameLicense = 51,

        /// <summary>
        /// A Belvora Analytics Database session.
        /// </summary>
		BelvoraSession,

        /// <summary>
        /// Time a Belvora Analytics Database session occurred. Server time.
        /// </summary>
		BelvoraSessionTime,

        /// <summary>
        /// Time and identifier of a Belvora Analytics Database client.
        /// </summary>
		BelvoraClient,

        /// <summary>
        /// Time and identifier of a Belvora Analytics Database user.
        /// </summary>
		BelvoraUser,

        /// <summary>
        /// Identifier of operating system and Unity game of the desired version at time of request.
        /// </summary>
        BelvoraClientSoftware,

        /// <summary>
        /// Identifier of head-mounted display (HMD) at time of request.
        /// </summary>
        BelvoraClientHardware,
		
        /// <summary>
        /// Avatar chosen by a Belvora Analytics Database user.
        /// </summary>
        BelvoraAvatar,

        /// <summary>
        /// Individual part of an avatar chosen by a Belvora Analytics Database user.
        /// </summary>
        BelvoraAvatarPart,

        /// <summary>
        /// Accessory chosen for an avatar by a Belvora Analytics Database user.
        /// </summary>
        BelvoraAvatarAccessory,

        /// <summary>
        /// Virtual item collected by a Belvora Analytics Database user.
        /// </summary>
        BelvoraCollectibleItem,

        /// <summary>
        /// Virtual item collected by a Belvora Analytics Database user for purposes of providing a hint or clue.
        /// </summary>
        BelvoraHint,

        /// <summary>
        /// Scored achieved by a Belvora Analytics Database user.
        /// </summary>
        BelvoraScore,

        /// <summary>
        /// Gameplay event occurrence in which a Belvora Analytics Database user achieved a scored value, picked up a hint, or otherwise caused an important part of a game's outcome.
        /// </summary>
        BelvoraGameEvents,

        /// <summary>
        /// Speech event of a Belvora Analytics Database user
        /// </summary>
        BelvoraSpeechEvent,

        /// <summary>
        /// Full body and hand tracking of a Belvora Analytics Database user.
        /// </summary>
        BelvoraMovement,

        /// <summary>
        /// VR personality type of a Belvora Analytics Database user.
        /// </summary>
        BelvoraPlayerPersonality,

        /// <summary>
        /// Event including a collision between a controller and an object, between objects, and/or between a HMD body part and an object.
        /// </summary>
        BelvoraInteractionEvent,

        /// <summary>
        /// Association between a Belvora Analytics Database user and session.
        /// </summary>
        BelvoraPlayerInSession,

        /// <summary>
        /// Time a Belvora Analytics Database session occurred. Client time.
        /// </summary>
        BelvoraLoggedSceneTime,

        /// <summary>
        /// Further details of a Belvora Analytics Database user.
        /// </summary>
        BelvoraUserDetails,

        /// <summary>
        /// Achievement collected by a Belvora Analytics Database user.
        /// </summary>
        BelvoraAchievement,

        /// <summary>
        /// Details of options chosen by a Belvora Analytics Database user.
        /// </summary>
        BelvoraPlayerClientUsage,
        #endregion

        #region Boundaries Highlights

        /// <summary>
        /// Values higher than or equal to List *Area* start represent lists of serialized types.
        /// </summary>
        ListStart = 80,

        /// <summary>
        /// Values higher than or equal to Collection *Area* start represent complex collections of serialized types.
        /// </summary>
        CollectionStart = 160
        
        #endregion
	}
}

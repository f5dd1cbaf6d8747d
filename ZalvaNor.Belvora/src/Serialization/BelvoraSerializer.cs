/*
 * Registers, once per SerializerManager, how the Belvora enums and record types are written in
 * binary. HookupSerializers first checks for a GameLicense serializer and returns at once if it is
 * already there, so repeated calls add nothing. Otherwise it registers an auto converter for each
 * listed enum, mapping it to a fixed-width integer and back. It then installs one serializer per
 * record type, each tied to its own SerializedType tag. The enum converters are added before the
 * serializers, so the record serializers find them already in place.
 */
using System;
using ZalvaNor.Belvora.Achievement;
using ZalvaNor.Belvora.Avatar;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Hint;
using ZalvaNor.Serialization;

namespace ZalvaNor.Belvora.Serialization {
    /// <summary>
    /// Registers the binary converters and serializers for every Belvora record type with a
    /// SerializerManager.
    /// </summary>
    public static class BelvoraSerializer {
        /// <summary>
        /// GameLicense is the first serializer set below, which makes its presence the marker for a
        /// completed hookup; moving or dropping that registration changes what the guard at the top
        /// detects.
        /// </summary>
        public static void HookupSerializers(SerializerManager serializerManager) {
            // If one already exists, there was a problem hooking up the serializers.
            if (serializerManager.HasSerializer<GameLicense>()) return;
            
            // Auto converted enums
            serializerManager.AddAutoConverter<AchievementType, UInt16>((type) => (UInt16) type, (type) => (AchievementType) type);
            // Each converter is a pair of plain casts, enum to wire integer and back, so the
            // chosen integer type fixes the encoded width: these UInt16 ones take two bytes. In
            // the default unchecked context a value outside the range is truncated rather than
            // rejected.
            serializerManager.AddAutoConverter<AvatarPartType, UInt16>((type) => (UInt16) type, (type) => (AvatarPartType) type);
            serializerManager.AddAutoConverter<AvatarAccessoryType, UInt16>((type) => (UInt16) type, (type) => (AvatarAccessoryType) type);
            serializerManager.AddAutoConverter<CollectibleItemType, UInt16>((type) => (UInt16) type, (type) => (CollectibleItemType) type);
            // The byte-width enums start here; with one byte, an enum value of 300 would be
            // written as 44 and read back as 44, not 300.
            serializerManager.AddAutoConverter<ColorType, byte>((type) => (byte) type, (type) => (ColorType) type);
            serializerManager.AddAutoConverter<GameType, byte>((type) => (byte) type, (type) => (GameType) type);
            serializerManager.AddAutoConverter<HintType, UInt16>((type) => (UInt16) type, (type) => (HintType) type);
            serializerManager.AddAutoConverter<Language, byte>((language) => (byte) language, (language) => (Language) language);
            serializerManager.AddAutoConverter<LicenseType, byte>((type) => (byte) type, (type) => (LicenseType) type);
            serializerManager.AddAutoConverter<PlayerPersonalityType, byte>((type) => (byte)type, (type) => (PlayerPersonalityType)type);
            serializerManager.AddAutoConverter<ScoreType, UInt16>((type) => (UInt16) type, (type) => (ScoreType) type);
            serializerManager.AddAutoConverter<UserType, byte>((type) => (byte) type, (type) => (UserType) type);
            
            // Serializers
            serializerManager.SetSerializer(new GenericSerializer<GameLicense>(serializerManager, SerializedType.BelvoraGameLicense, true));
            // LauncherLicenseSerializer is a dedicated class, the only entry in this list that is
            // not a GenericSerializer; it takes only the manager, with no SerializedType tag or
            // flag passed here.
            serializerManager.SetSerializer(new LauncherLicenseSerializer(serializerManager));
            serializerManager.SetSerializer(new GenericSerializer<CollectibleItem>(serializerManager, SerializedType.BelvoraCollectibleItem, true));
            // Written as Achievement.Achievement because the imported namespace
            // ZalvaNor.Belvora.Achievement has the same name as the type inside it.
            serializerManager.SetSerializer(new GenericSerializer<Achievement.Achievement>(serializerManager, SerializedType.BelvoraAchievement, true));
            serializerManager.SetSerializer(new GenericSerializer<UserDetails>(serializerManager, SerializedType.BelvoraUserDetails, true));
            serializerManager.SetSerializer(new GenericSerializer<AvatarPart>(serializerManager, SerializedType.BelvoraAvatarPart, true));
            serializerManager.SetSerializer(new GenericSerializer<AvatarAccessory>(serializerManager, SerializedType.BelvoraAvatarAccessory, true));
            serializerManager.SetSerializer(new GenericSerializer<ClientSoftware>(serializerManager, SerializedType.BelvoraClientSoftware, true));
            serializerManager.SetSerializer(new GenericSerializer<ClientHardware>(serializerManager, SerializedType.BelvoraClientHardware, true));
            serializerManager.SetSerializer(new GenericSerializer<BelvoraClient>(serializerManager, SerializedType.BelvoraClient, true));
            serializerManager.SetSerializer(new GenericSerializer<PlayerClientUsage>(serializerManager, SerializedType.BelvoraPlayerClientUsage, true));
            serializerManager.SetSerializer(new GenericSerializer<BelvoraUser>(serializerManager, SerializedType.BelvoraUser, true));
            serializerManager.SetSerializer(new GenericSerializer<BelvoraAvatar>(serializerManager, SerializedType.BelvoraAvatar, true));
            serializerManager.SetSerializer(new GenericSerializer<LoggedSceneTime>(serializerManager, SerializedType.BelvoraLoggedSceneTime, true));
            serializerManager.SetSerializer(new GenericSerializer<SessionTimings>(serializerManager, SerializedType.BelvoraSessionTime, true));
            serializerManager.SetSerializer(new GenericSerializer<BelvoraHint>(serializerManager, SerializedType.BelvoraHint, true));
            serializerManager.SetSerializer(new GenericSerializer<BelvoraScore>(serializerManager, SerializedType.BelvoraScore, true));
            serializerManager.SetSerializer(new GenericSerializer<SpeechEvent>(serializerManager, SerializedType.BelvoraSpeechEvent, true));
            serializerManager.SetSerializer(new GenericSerializer<Movement>(serializerManager, SerializedType.BelvoraMovement, true));
            serializerManager.SetSerializer(new GenericSerializer<PlayerPersonality>(serializerManager, SerializedType.BelvoraPlayerPersonality, true));
            serializerManager.SetSerializer(new GenericSerializer<InteractionEvent>(serializerManager, SerializedType.BelvoraInteractionEvent, true));
            serializerManager.SetSerializer(new GenericSerializer<PlayerInSession>(serializerManager, SerializedType.BelvoraPlayerInSession, true));
            // The members BelvoraSession serializes (SessionTimings, BelvoraClient, BelvoraUser,
            // PlayerInSession, BelvoraScore, BelvoraHint) each get their own serializer above it.
            serializerManager.SetSerializer(new GenericSerializer<BelvoraSession>(serializerManager, SerializedType.BelvoraSession, true));
        }
    }
}

/*
 * Six personality types, numbered 0 to 5, with no Unknown member.
 */
namespace ZalvaNor.Belvora.GameEvents {
  public enum PlayerPersonalityType : byte {
    Explorer = 0,
    Genius = 1,
    Captain = 2,
    Coordinator = 3,
    Tinkerer = 4,
    KnowledgeSharer = 5
  }
}

/*
 * Names page kinds by their one-byte type codes.
 */
using System.Buffers.Binary;

namespace BriroNor.Sql;

public enum PageType : byte {
    /// <summary>
    /// The codes skip some values, which have no named member.
    /// </summary>
    Data = 1, Index = 2, TextMix = 3, TextTree = 4, Sort = 7, Gam = 8, Sgam = 9, Iam = 10, Pfs = 11, Boot = 13,
    FileHeader = 15, DiffMap = 16, MlMap = 17
}

// Namespace shared by the MELNOZO and panel sources (their files import it).
namespace MELNOZO.Core;

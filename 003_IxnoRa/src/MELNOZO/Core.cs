// The panel sources import this namespace as the MELNOZO sources do; no type of it crosses the
// project reference, so it is declared here too.
namespace MELNOZO.Core;

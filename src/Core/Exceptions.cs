using System.Text.Json.Serialization;

namespace RENSAREN.Net.BIDHASP.Core
{

}

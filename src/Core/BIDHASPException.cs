namespace RENSAREN.Net.BIDHASP.Core
{

}

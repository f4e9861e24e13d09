/*
 * Prediction contract that CVController.Model is typed as; CVModel implements it.
 */
using Newtonsoft.Json.Linq;

namespace CVApp
{
    internal interface ICVModel
    {
        JObject Predict(RequestInfo reqInfo, string imgBase64, byte[] imageData, bool detectCells, bool detectTables);
    }
}

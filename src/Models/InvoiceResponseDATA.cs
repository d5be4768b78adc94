/*
 * Holds an error code and message; the tests read errorCode from refused answers.
 */
namespace TaxCore.Models;

public class InvoiceResponseDATA
{
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
}

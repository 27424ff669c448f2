/*
 * An enum of two import kinds, products and customers; its default value is Products.
 */
namespace RALRANOR.Veresiye;

internal enum ExcelImportType
{
    Products,
    Customers
}

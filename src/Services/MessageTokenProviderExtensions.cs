/*
 * Builds the HTML table for back-order notification messages, listing each shippable item of an
 * order that still has quantity left to add to a shipment. The one extension method resolves the
 * work context, order, product, localization and settings services from the engine container. It
 * first collects qualifying items with their remaining quantities, then renders one row per item
 * with its localized name, attributes, rental dates and optional SKU. The
 * "Backorderedproduct.Product" token is added in both branches, with an empty value when nothing
 * is pending, so templates that reference it still get a value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BackOrderNotifications.Services
{
    /// <summary>
    /// Represents message token provider extensions
    /// </summary>
    public static class MessageTokenProviderExtensions
    {
        /// <summary>
        /// Add back order product list
        /// </summary>
        /// <param name="messageTokenProvider">Message token provider</param>
        /// <param name="tokens">Tokens</param>
        /// <param name="order">Order</param>
        /// <param name="languageId">Language identifier</param>
        public static async Task AddBackOrderTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, Order order, int languageId)
        {
            //get current vendor
            var currentVendor = await EngineContext.Current.Resolve<IWorkContext>().GetCurrentVendorAsync();

            //get order service
            var orderService = EngineContext.Current.Resolve<IOrderService>();

            //get product service
            var productService = EngineContext.Current.Resolve<IProductService>();

            // Items are limited to the current vendor's id, and 0 is passed when there is no
            // current vendor.
            IList<OrderItem> shipmentItems = await orderService.GetOrderItemsAsync(order.Id, null, null, currentVendor?.Id ?? 0);
            // Maps each qualifying order item to its remaining quantity; the int count is widened
            // to decimal on insert.
            Dictionary<OrderItem, decimal> orderItemBackLogList = new Dictionary<OrderItem, decimal>();
            foreach (OrderItem orderItem in shipmentItems)
            {
                Product product = await productService.GetProductByIdAsync(orderItem.ProductId);
                // Missing products and products without shipping enabled are skipped, so they
                // never appear in the table.
                if (product != null && product.IsShipEnabled)
                {
                    // This is the count the order service reports as still addable to a shipment;
                    // if it returns 2 the row shows 2, and if it returns 0 the item is left out.
                    int backOrderProductQuantity = await orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
                    if (backOrderProductQuantity > 0)
                    {
                        orderItemBackLogList.Add(orderItem, backOrderProductQuantity);
                    }
                }
            }
            if (orderItemBackLogList.Count == 0)
            {
                // An empty value still registers the token, with the same third argument as the
                // filled case.
                tokens.Add(new Token("Backorderedproduct.Product", "", true));
            }
            else
            {
                string withBackOrder = string.Empty;

                // These settings and the localization service are needed only when there is at
                // least one row to render.
                var messageTemplatesSettings = EngineContext.Current.Resolve<MessageTemplatesSettings>();
                var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
                var catalogSettings = EngineContext.Current.Resolve<CatalogSettings>();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<table border=\"0px\" cellpadding=\"1px\" style=\"border-collapse: collapse; padding: 0; margin: 0\" width=\"100%\">");
                // The header row uses Color1, while each data row below uses Color2.
                sb.AppendLine(string.Format("<tr style=\"background-color: {0}; text-align: center;\">", messageTemplatesSettings.Color1));

                sb.AppendLine(string.Format("<th>{0}</th>", await localizationService.GetResourceAsync("MessageTemplate.DataTable.Product", languageId, true, "", false)));
                sb.AppendLine(string.Format("<th>{0}</th>", await localizationService.GetResourceAsync("Order.Shipments.ItemQuantity", languageId, true, "", false)));
                sb.AppendLine("</tr>");
                foreach (KeyValuePair<OrderItem, decimal> item in orderItemBackLogList)
                {
                    OrderItem orderItem = item.Key;
                    if (orderItem != null)
                    {
                        // The product is looked up again per row, and the whole row is dropped if
                        // it is no longer found.
                        Product product = await productService.GetProductByIdAsync(orderItem.ProductId);

                        if (product != null)
                        {
                            sb.AppendLine(string.Format("<tr style=\"background-color: {0}; text-align: left;\">", messageTemplatesSettings.Color2));
                            string productName = await localizationService.GetLocalizedAsync(product, x => x.Name, languageId, true, true);

                            // The localized name is HTML-encoded before insertion, while the
                            // attribute description below is appended as stored.
                            sb.AppendLine("<td width=\"20%\" align=\"center\">" + WebUtility.HtmlEncode(productName));
                            if (!string.IsNullOrEmpty(orderItem.AttributeDescription))
                            {
                                sb.AppendLine("<br />");
                                sb.AppendLine(orderItem.AttributeDescription);
                            }
                            if (product.IsRental)
                            {
                                // A missing start or end date becomes an empty string in the
                                // formatted rental text.
                                string start = (!orderItem.RentalStartDateUtc.HasValue) ? "" : productService.FormatRentalDate(product, orderItem.RentalStartDateUtc.Value);
                                string end = (!orderItem.RentalEndDateUtc.HasValue) ? "" : productService.FormatRentalDate(product, orderItem.RentalEndDateUtc.Value);
                                // This lookup uses the overload without the language id, unlike
                                // the other resources here.
                                string rentalString = string.Format(await localizationService.GetResourceAsync("Order.Rental.FormattedDate"), start, end);
                                sb.AppendLine("<br />");
                                sb.AppendLine(rentalString);
                            }
                            // The SKU is shown when either catalog setting enables it.
                            if (catalogSettings.ShowSkuOnProductDetailsPage || catalogSettings.ShowSkuOnCatalogPages)
                            {
                                // The item's attributes XML is passed so the SKU can reflect the
                                // selected attribute combination.
                                string sku = await productService.FormatSkuAsync(product, orderItem.AttributesXml);
                                if (!string.IsNullOrEmpty(sku))
                                {
                                    sb.AppendLine("<br />");
                                    string skuFormat = await localizationService.GetResourceAsync("Products.SKU", languageId, true, "", false);

                                    // The resource string supplies the layout and receives the
                                    // encoded SKU as its {0} argument.
                                    sb.AppendLine(string.Format(skuFormat, WebUtility.HtmlEncode(sku)));
                                }
                            }
                            sb.AppendLine("</td>");

                            // The quantity uses default decimal formatting, so a remaining count
                            // of 2 prints as "2".
                            sb.AppendLine(string.Format("<td width=\"20%\" align=\"center\">{0}</td>", item.Value));
                            sb.AppendLine("</tr>");
                        }
                    }
                }

                sb.AppendLine("</table>");

                withBackOrder = sb.ToString();
                // The finished table becomes the token value, flagged the same way as the empty
                // case.
                tokens.Add(new Token("Backorderedproduct.Product", withBackOrder, true));
            }
        }
    }
}

/*
 * Turns incoming print events into ESC/POS documents. parseData unpacks each event's payload,
 * reads the sections its type needs and hands them to one of the layout methods. Each layout
 * method builds a document on a new Printer and sends it. Layouts read switches and copy counts
 * from appSettings: receipts and cash reports go to the printer named by Print-Caja-1, preparation
 * tickets to a printer looked up per station, and integrator tickets to Print-Integrador. An
 * exception while handling one event stops the rest of that event and is written as one line to a
 * daily log file through WriteLog. CreateProtocol separately registers a Windows URL protocol that
 * launches this executable.
 */
using ESC_POS_USB_NET.Printer;
using Microsoft.Win32;
using Newtonsoft.Json;
using PrintServerV2.CL;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace PrintServerV2
{
    /// <summary>
    /// Holds only static members and one constant, so no state carries from one event to the next;
    /// each document is built from its own payload and the configuration read at that moment.
    /// </summary>
    public class ClassDocs
    {
        /// <summary>
        /// Composite format used for every amount: the currency pattern of the current culture with
        /// zero decimals, so fractions are rounded away, e.g. 1234.6 prints as 1235 with the
        /// culture's symbol and grouping.
        /// </summary>
        public const String MONEY_FORMAT = "{0:C0}"; //Símbolo Regional de Pesos
        /// <summary>
        /// Handles one event end to end: envelope, decompression, JSON parse, typed sections for
        /// the event type, then the matching layout calls with their configured copy counts. All
        /// failures are caught at the bottom, so a bad event is logged and skipped instead of
        /// propagating to the caller.
        /// </summary>
        public static void parseData(PusherClient.PusherEvent eventData) {
            try
            {
                // The event body is a JSON envelope whose type selects what gets printed and whose
                // data field carries the compressed document.
                ClassData dataApi = JsonConvert.DeserializeObject<ClassData>(eventData.Data);
                // data is expanded by ClassGZ.descomprimir and the resulting text is parsed with
                // System.Text.Json; individual sections are later turned back into text and handed
                // to Newtonsoft for typed deserialization.
                string data_decompress_string = ClassGZ.descomprimir(dataApi.data);
                JsonDocument json = JsonDocument.Parse(data_decompress_string);
                JsonElement documentData = json.RootElement;

                // Every local starts as an empty instance so each is definitely assigned whichever
                // branch runs; a field not read by the current type keeps this default.
                ClassSale sale = new ClassSale();
                ClassCompany company = new ClassCompany();
                // A default JsonElement; only the sale branch fills it, and only sale events pass
                // it to PrintTicket.
                JsonElement tickets = new JsonElement();
                List<ClassDetailCloseSale> closeSales = new List<ClassDetailCloseSale>();      //Ventas Efectuadas
                List<ClassDetailCloseSale> canceledSales = new List<ClassDetailCloseSale>();     //Ventas/Pedidos Anulados
                ClassDetailClose detailClosed = new ClassDetailClose();
                ClassDetailOpen detailOpen = new ClassDetailOpen();
                List<ClassPayment> detailCashs = new List<ClassPayment>();
                List<ClassPayment> detailPayments = new List<ClassPayment>();
                ClassUser user = new ClassUser();
                ClassCashFlow cashFlow = new ClassCashFlow();
                List<ClassCashFlow> cashFlows = new List<ClassCashFlow>();
            
                // GetProperty throws when a key is absent, so a payload missing any section listed
                // for its type prints nothing at all and ends in the catch below.
                if (dataApi.type == "Precuenta" || dataApi.type == "Cuenta" || dataApi.type == "Order" || dataApi.type == "Order-Rapida") { //Impresiones de ventas
                    // ToString on an object element yields its raw JSON text, which Newtonsoft
                    // then maps onto ClassSale; company_data is read the same way.
                    sale = JsonConvert.DeserializeObject<ClassSale>(documentData.GetProperty("sale").ToString());
                    company = JsonConvert.DeserializeObject<ClassCompany>(documentData.GetProperty("company_data").ToString());
                    // Left as a JsonElement rather than deserialized, because its property names
                    // are station names chosen by the payload; PrintTicket resolves them to
                    // printers.
                    tickets = documentData.GetProperty("tickets");
                
                } else if (dataApi.type == "Cierre-Caja") { //Impresiones de Cierre de Caja
                    // A closing report reads eight sections, each deserialized separately from its
                    // own key; any one missing aborts the whole report.
                    company = JsonConvert.DeserializeObject<ClassCompany>(documentData.GetProperty("company_data").ToString());
                    closeSales = JsonConvert.DeserializeObject<List<ClassDetailCloseSale>>(documentData.GetProperty("sales").ToString());
                    canceledSales = JsonConvert.DeserializeObject<List<ClassDetailCloseSale>>(documentData.GetProperty("canceled_sales").ToString());
                    detailClosed = JsonConvert.DeserializeObject<ClassDetailClose>(documentData.GetProperty("detailClosed").ToString());
                    detailCashs = JsonConvert.DeserializeObject<List<ClassPayment>>(documentData.GetProperty("detailCashs").ToString());
                    detailPayments = JsonConvert.DeserializeObject<List<ClassPayment>>(documentData.GetProperty("detailPayments").ToString());
                    cashFlows = JsonConvert.DeserializeObject<List<ClassCashFlow>>(documentData.GetProperty("cash_flows").ToString());
                    user = JsonConvert.DeserializeObject<ClassUser>(documentData.GetProperty("user").ToString());
                
                } else if (dataApi.type == "Apertura-Caja") { //Impresiones de Apertura de Caja
                    // An opening report reads user, company_data, detailCashs and detailOpen.
                    user = JsonConvert.DeserializeObject<ClassUser>(documentData.GetProperty("user").ToString());
                    company = JsonConvert.DeserializeObject<ClassCompany>(documentData.GetProperty("company_data").ToString());
                    detailCashs = JsonConvert.DeserializeObject<List<ClassPayment>>(documentData.GetProperty("detailCashs").ToString());
                    detailOpen = JsonConvert.DeserializeObject<ClassDetailOpen>(documentData.GetProperty("detailOpen").ToString());
                
                } else if (dataApi.type == "Movimiento-Caja") { //Impresiones de Movimiento de Caja
                    // Only the cash_flow key is read for this type.
                    cashFlow = JsonConvert.DeserializeObject<ClassCashFlow>(documentData.GetProperty("cash_flow").ToString());
                
                }

                //Ordenes Desde la APP PIDE
                if(dataApi.type == "Order-Rapida") {
                    // An Order-Rapida event prints preparation tickets only when the sale itself
                    // is typed Rapida; any other sale type in this event prints nothing.
                    if(sale.type_sale == "Rapida") { 
                        PrintTicket(sale, tickets);                    //2 Tickets de preparación
                    }
                }

                //Ordenes Desde la Caja o del garzon
                if(dataApi.type == "Order") {
                    // A fast sale taken at the counter also gets its paid receipt, exactly once,
                    // on the cashier printer, after the station tickets.
                    if(sale.type_sale == "Rapida") { 
                        PrintTicket(sale, tickets);                    //2 Tickets de preparación
                        //TIckets ya cobrados
                        DetalleVenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        
                    } else if (sale.type_sale == "Mesa") {
                        // Table sales only get station tickets here; their bill comes later from a
                        // Cuenta event.
                        PrintTicket(sale, tickets);                   //2 Ticktes de preparación, 1 Ticket Despacho, muchos ticktes por terminal
                        
                    } else if (sale.type_sale == "Despacho") {       //2 tickets 1 de despacho y 1 ticket de env
                        // Sales carrying the integrator name compared here with a source other
                        // than Propio skip station tickets and instead print TicketIntegrador
                        // copies on the printer named by Print-Integrador.
                        if (sale.integrator == "Nortenor" && sale.source != "Propio") {
                            // The copy count is re-parsed from ImpresionesIntegrador at every loop
                            // test; 2 prints two tickets, 0 or a negative number prints none, and
                            // a missing or non-numeric value throws into the catch before anything
                            // prints.
                            for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesIntegrador"]); i++) {
                                TicketIntegrador(sale, ConfigurationManager.AppSettings["Print-Integrador"]); //1 ticket de integrador
                            }
                        } else {
                            PrintTicket(sale, tickets);               //2 Tickets de preparaciones, 1 ticket de despacho
                        }
                        
                    } else if (sale.type_sale == "Retiro") { 
                        // Same integrator rule and copy count as the Despacho branch above.
                        if (sale.integrator == "Nortenor" && sale.source != "Propio") {
                            for (int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesIntegrador"]); i++) {
                                TicketIntegrador(sale, ConfigurationManager.AppSettings["Print-Integrador"]); //1 ticket de integrador
                            }
                        } else {
                            // Pickup sales without that integrator go through the normal
                            // per-station tickets.
                            PrintTicket(sale, tickets);               //2 Tickets de preparaciones, 1 ticket de despacho
                        }                    
                    }
                }

                if (dataApi.type == "Precuenta") { 
                    // A Precuenta for a delivery sale prints the delivery layout instead of the
                    // pre-bill, with its own count from ImpresionesInicioDespacho.
                    if (sale.type_sale == "Despacho") {
                        for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesInicioDespacho"]); i++) {
                            CuentaDelivery(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }
                    } else {
                        // Every other sale type gets ImpresionesPrecuenta copies of the pre-bill.
                        for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesPrecuenta"]); i++) {
                            PreCuenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }
                    }
                }
                
                if (dataApi.type == "Cuenta") {
                    // Final bills pick layout and copy count by sale type: Rapida and Mesa both
                    // use DetalleVenta with separate counts, Despacho uses CuentaDelivery and
                    // Retiro uses CuentaRetiro.
                    if (sale.type_sale == "Rapida") { 
                        for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesRapida"]); i++) {
                            DetalleVenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }
                        
                    } else if (sale.type_sale == "Mesa") {
                        for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesMesa"]); i++) {
                            DetalleVenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }
                        
                    } else if (sale.type_sale == "Despacho") {
                        for(int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesDelivery"]); i++) {
                            CuentaDelivery(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }
                        
                    } else if (sale.type_sale == "Retiro") {
                        for (int i = 0; i < Int32.Parse(ConfigurationManager.AppSettings["ImpresionesRetiro"]); i++) {
                            CuentaRetiro(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        }                    

                    } else if (sale.type_sale == "Rapida RI") { // No permite configurar impresiones
                        // The RI variants print exactly one copy with the same layout as their
                        // plain type; a type_sale matching none of these prints nothing.
                        DetalleVenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);

                    } else if (sale.type_sale == "Mesa RI") { // No permite configurar impresiones
                        DetalleVenta(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);
                        
                    } else if (sale.type_sale == "Despacho RI") { // No permite configurar impresiones
                        CuentaDelivery(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);

                    } else if (sale.type_sale == "Retiro RI") { // No permite configurar impresiones
                        CuentaRetiro(company, sale, ConfigurationManager.AppSettings["Print-Caja-1"]);

                    }
                }

                // Each cash document type maps to one report on the cashier printer; since type
                // holds a single value, at most one of the top-level type blocks in this method
                // runs.
                if (dataApi.type == "Cierre-Caja") {
                    CierreCaja(company, user, closeSales, canceledSales, detailClosed, detailCashs, detailPayments, cashFlows, ConfigurationManager.AppSettings["Print-Caja-1"]);
                }

                if (dataApi.type == "Apertura-Caja")
                {
                    AperturaCaja(company, user, detailCashs, detailOpen, ConfigurationManager.AppSettings["Print-Caja-1"]);
                }

                if (dataApi.type == "Movimiento-Caja")
                {
                    MovimientoCaja(company, cashFlow, ConfigurationManager.AppSettings["Print-Caja-1"]);
                }

            } catch (Exception ex) {
                // The entry holds only the time of day, since the date is already in the name of
                // the file WriteLog picks; the line number comes from ExceptionHelpers.LineNumber.
                string strLoggedTime = DateTime.Now.ToString("HH:mm:ss");
                string strLog = strLoggedTime + " - Linea [" + ExceptionHelpers.LineNumber(ex) + "] " + ex.Message;
                // The exception is not rethrown, so the caller returns normally whether or not
                // anything printed, and copies printed before the failure stay printed.
                ClassDocs.WriteLog(strLog);
            }
        }

        /// <summary>
        /// Sends one preparation ticket per station. tickets is expected to be a JSON object
        /// mapping a station name to an array of products, and each name is turned into the setting
        /// key Print-&lt;name&gt;, so a property named Grill goes to the printer configured under
        /// Print-Grill.
        /// </summary>
        public static void PrintTicket(ClassSale sale, JsonElement tickets) {
            // An empty array in place of the object means no station has anything to prepare; the
            // raw text is compared, so only the exact form [] is caught here, and any other
            // non-object would make EnumerateObject throw.
            if (tickets.ToString() != "[]")
            {
                foreach (JsonProperty property in tickets.EnumerateObject())
                {
                    // AppSettings.Get returns null for a station with no matching key, and that
                    // value is passed on as the printer name.
                    string printerName = ConfigurationManager.AppSettings.Get("Print-" + property.Name);
                    string ticketJson = property.Value.ToString();
                    // Stations whose list is empty are skipped, so no blank ticket is printed for
                    // them.
                    if (ticketJson != "[]")
                    {
                        // Each station list is deserialized and printed as its own document, in
                        // the order the properties appear in the payload.
                        List<ClassTicketProduct> ticket = JsonConvert.DeserializeObject<List<ClassTicketProduct>>(ticketJson);
                        Ticket(sale, ticket, printerName);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the full receipt of a paid sale: company header, folio, date and staff member,
        /// then each line with price, note, options and discount, then item count, subtotal, tip,
        /// discount, total and change.
        /// </summary>
        public static void DetalleVenta(ClassCompany company, ClassSale sale, string printerName) {
            // Every layout starts a new Printer on the given name with the IBM860 code page; the
            // Append and mode calls only build up the document, and PrintDocument at the end sends
            // it in one job.
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            // Alignment stays in effect for every following line until changed, so it is switched
            // back to left before the body.
            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + sale.id.ToString());
            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            // sale.user and its name must be present; ToUpper on a missing value throws and the
            // event ends in parseData's catch.
            printer.Append("Atiende: " + sale.user.name.ToUpper());

            printer.Append("==========================================");

            foreach (ClassSaleDetail item in sale.details)
            {
                // Each product line is bold, with quantity and name passed as the left text and
                // item.price, formatted through MONEY_FORMAT, as the right text of TextoExtremos.
                printer.BoldMode(printer.TextoExtremos(item.quantity + "X " + item.name, string.Format(MONEY_FORMAT, item.price)));
                // Notes print only when non-empty; options follow with their own prices, and a
                // discount line appears only when the discount is set and non-zero.
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                foreach (var option in item.options)
                {
                    printer.Append(printer.TextoExtremos(" * " + option.name, string.Format(MONEY_FORMAT, option.price)));
                }
                if (item.discount != null && item.discount != 0)
                {
                    // The minus is added as text before the formatted amount, so a discount stored
                    // as 500 prints as a minus followed by the formatted 500.
                    printer.Append(printer.TextoExtremos(" - Dcto:", "-" + string.Format(MONEY_FORMAT, item.discount)));
                }
            }

            printer.Append("==========================================");

            printer.NewLines(1);

            // The summary prints the sale's own totals as received; nothing here is summed from
            // the lines above.
            printer.Append(printer.TextoExtremos("Articulos:", sale.items.ToString()));
            printer.Append(printer.TextoExtremos("Subtotal:", string.Format(MONEY_FORMAT, sale.subtotal)));
            printer.Append(printer.TextoExtremos("Propina:", string.Format(MONEY_FORMAT, sale.tip)));
            printer.Append(printer.TextoExtremos("Descuento:", "-" + string.Format(MONEY_FORMAT, sale.discount)));
            printer.Append(printer.TextoExtremos("Total:", string.Format(MONEY_FORMAT, sale.total)));
            printer.Append(printer.TextoExtremos("Cambio:", string.Format(MONEY_FORMAT, sale.change)));

            printer.NewLines(3);
            printer.AlignCenter();

            printer.Append("Gracias por su compra");
            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            // Cutting is driven by two independent switches; both true issues a partial and then a
            // full cut, and bool.Parse throws if either setting is missing or not true or false.
            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            // Nothing reaches the printer before this call; an exception earlier in the method
            // leaves this document unsent.
            printer.PrintDocument();
        }

        /// <summary>
        /// Prints a pre-bill for a sale still open: same header and lines as DetalleVenta, but no
        /// tip or change lines, a bold total, and an optional suggested tip.
        /// </summary>
        public static void PreCuenta(ClassCompany company, ClassSale sale, string printerName) {
            // The suggested tip is a flat 10% of subtotal, not of total, so discounts do not
            // reduce it; e.g. subtotal 12340 gives 1234, and with a total of 11340 the slip shows
            // Total Con Propina 12574.
            double propina = sale.subtotal * 0.10;
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + sale.id.ToString());
            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            printer.Append("Atiende: " + sale.user.name.ToUpper());

            printer.Append("==========================================");

            foreach (ClassSaleDetail item in sale.details)
            {
                printer.BoldMode(printer.TextoExtremos(item.quantity + "X " + item.name, string.Format(MONEY_FORMAT, item.price)));
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                foreach (var option in item.options)
                {
                    printer.Append(printer.TextoExtremos(" * " + option.name, string.Format(MONEY_FORMAT, option.price)));
                }
                if (item.discount != null && item.discount != 0)
                {
                    printer.Append(printer.TextoExtremos(" - Dcto:", "-" + string.Format(MONEY_FORMAT, item.discount)));
                }
                
            }

            printer.Append("==========================================");

            printer.NewLines(1);

            printer.Append(printer.TextoExtremos("Articulos:", sale.items.ToString()));
            printer.Append(printer.TextoExtremos("Subtotal:", string.Format(MONEY_FORMAT, sale.subtotal)));
            printer.Append(printer.TextoExtremos("Descuento:", "-" + string.Format(MONEY_FORMAT, sale.discount)));
            printer.BoldMode(printer.TextoExtremos("Total:", string.Format(MONEY_FORMAT, sale.total)));

            // The tip block appears only when PropinaSugerida is true.
            if (bool.Parse(ConfigurationManager.AppSettings["PropinaSugerida"]))
            {
                printer.Append("==========================================");
                printer.Append(printer.TextoExtremos("Propina sugerida:", string.Format(MONEY_FORMAT, propina)));
                printer.BoldMode(printer.TextoExtremos("Total Con Propina:", string.Format(MONEY_FORMAT, sale.total + propina)));
            }

            printer.NewLines(3);

            printer.AlignCenter();

            printer.Append("Gracias por su compra");
            printer.Append("Nortenor.cl");
            
            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Delivery bill, also used for delivery pre-bills from parseData: the PreCuenta layout
        /// plus a delivery fee line, the customer's delivery data, the assigned rider if any and
        /// the payments registered for the sale.
        /// </summary>
        public static void CuentaDelivery(ClassCompany company, ClassSale sale, string printerName) {
            // Same 10% of subtotal as PreCuenta, e.g. subtotal 20000 gives a suggested 2000 added
            // to total.
            double propina = sale.subtotal * 0.10;
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + sale.id.ToString());
            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            printer.Append("Atiende: " + sale.user.name.ToUpper());

            printer.Append("==========================================");

            foreach (ClassSaleDetail item in sale.details)
            {
                printer.BoldMode(printer.TextoExtremos(item.quantity + "X " + item.name, string.Format(MONEY_FORMAT, item.price)));
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                foreach (var option in item.options)
                {
                    printer.Append(printer.TextoExtremos(" * " + option.name, string.Format(MONEY_FORMAT, option.price)));
                }
                if (item.discount != null && item.discount != 0)
                {
                    printer.Append(printer.TextoExtremos(" - Dcto:", "-" + string.Format(MONEY_FORMAT, item.discount)));
                }

            }

            printer.Append("==========================================");

            printer.NewLines(1);

            printer.Append(printer.TextoExtremos("Articulos:", sale.items.ToString()));
            printer.Append(printer.TextoExtremos("Subtotal:", string.Format(MONEY_FORMAT, sale.subtotal)));
            printer.Append(printer.TextoExtremos("Despacho:", string.Format(MONEY_FORMAT, sale.price_delivery)));
            printer.Append(printer.TextoExtremos("Descuento:", "-" + string.Format(MONEY_FORMAT, sale.discount)));
            printer.BoldMode(printer.TextoExtremos("Total:", string.Format(MONEY_FORMAT, sale.total)));

            // Uses its own switch, PropinaSugeridaDelivery, so the tip on delivery bills is
            // toggled apart from table pre-bills.
            if (bool.Parse(ConfigurationManager.AppSettings["PropinaSugeridaDelivery"]))
            {
                printer.Append("==========================================");
                printer.Append(printer.TextoExtremos("Propina sugerida:", string.Format(MONEY_FORMAT, propina)));
                printer.BoldMode(printer.TextoExtremos("Total Con Propina:", string.Format(MONEY_FORMAT, (sale.total + propina))));
            }

            printer.Append("============= Datos Despacho =============");
            // The last name is added only when present; sale.client and its name must exist for
            // this section.
            if (sale.client.lastname != null)
            {
                printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
            } else
            {
                printer.Append("Nombre: " + sale.client.name.ToString());
            }
            // A phone of 0 is treated like a missing one and left off.
            if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
            {
                printer.Append("Telefono: " + sale.client.phone.ToString());
            }
            // state is appended after a comma whenever the street is present, so it must be set in
            // that case; sale.client.address itself must exist.
            if (sale.client.address.address != null && sale.client.address.address != "")
            {
                printer.Append("Direccion: " + sale.client.address.address.ToString() + ", " + sale.client.address.state.ToString());
            }
            if(sale.client.address.flat != null && sale.client.address.flat != "")
            {
                printer.Append("Casa/Dpto: " + sale.client.address.flat.ToString());
            }
            // Address notes print whenever non-null, even when empty, unlike item notes which also
            // skip the empty string.
            if (sale.client.address.note != null)
            {
                printer.Append("Notas: " + sale.client.address.note.ToString());
            }
            // The rider line is optional, while delivery_provider is always printed in bold and
            // must be set.
            if (sale.deliveryMan != null) {
                printer.Append("Repartidor: " + sale.deliveryMan.name.ToString());
            }
            printer.BoldMode("Reparto: " + sale.delivery_provider.ToString());

            printer.Append("=========== Foma Pago Cliente ============");
            // Every payment prints its name and amount in bold; an empty list leaves the section
            // with just its headings.
            foreach (ClassPayment item in sale.payments) {
                printer.BoldMode(printer.TextoExtremos(item.name, string.Format(MONEY_FORMAT, item.amount)));
            }

            printer.Append("==========================================");

            printer.NewLines(2);

            printer.AlignCenter();

            printer.Append("Gracias por su compra");
            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Pickup bill: like CuentaDelivery, including the delivery fee line, but the customer
        /// block holds only name and phone, and the tip is toggled by PropinaSugeridaRetiro.
        /// </summary>
        public static void CuentaRetiro(ClassCompany company, ClassSale sale, string printerName)
        {
            // Same 10% of subtotal as the other bills.
            double propina = sale.subtotal * 0.10;
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + sale.id.ToString());
            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            printer.Append("Atiende: " + sale.user.name.ToUpper());

            printer.Append("==========================================");

            foreach (ClassSaleDetail item in sale.details)
            {
                printer.BoldMode(printer.TextoExtremos(item.quantity + "X " + item.name, string.Format(MONEY_FORMAT, item.price)));
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                foreach (var option in item.options)
                {
                    printer.Append(printer.TextoExtremos(" * " + option.name, string.Format(MONEY_FORMAT, option.price)));
                }
                if (item.discount != null && item.discount != 0)
                {
                    printer.Append(printer.TextoExtremos(" - Dcto:", "-" + string.Format(MONEY_FORMAT, item.discount)));
                }

            }

            printer.Append("==========================================");

            printer.NewLines(1);

            printer.Append(printer.TextoExtremos("Articulos:", sale.items.ToString()));
            printer.Append(printer.TextoExtremos("Subtotal:", string.Format(MONEY_FORMAT, sale.subtotal)));
            printer.Append(printer.TextoExtremos("Despacho:", string.Format(MONEY_FORMAT, sale.price_delivery)));
            printer.Append(printer.TextoExtremos("Descuento:", "-" + string.Format(MONEY_FORMAT, sale.discount)));
            printer.BoldMode(printer.TextoExtremos("Total:", string.Format(MONEY_FORMAT, sale.total)));

            if (bool.Parse(ConfigurationManager.AppSettings["PropinaSugeridaRetiro"]))
            {
                printer.Append("==========================================");
                printer.Append(printer.TextoExtremos("Propina sugerida:", string.Format(MONEY_FORMAT, propina)));
                printer.BoldMode(printer.TextoExtremos("Total Con Propina:", string.Format(MONEY_FORMAT, (sale.total + propina))));
            }

            // Only name and phone are printed for pickup customers; no address fields are read, so
            // sale.client.address may be absent here.
            printer.Append("============== Datos Retiro ==============");
            if (sale.client.lastname != null)
            {
                printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
            }
            else
            {
                printer.Append("Nombre: " + sale.client.name.ToString());
            }
            if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
            {
                printer.Append("Telefono: " + sale.client.phone.ToString());
            }

            printer.Append("=========== Foma Pago Cliente ============");
            foreach (ClassPayment item in sale.payments)
            {
                printer.BoldMode(printer.TextoExtremos(item.name, string.Format(MONEY_FORMAT, item.amount)));
            }

            printer.Append("==========================================");

            printer.NewLines(2);

            printer.AlignCenter();

            printer.Append("Gracias por su compra");
            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Prints a station ticket without prices: date and staff, each product from that station's
        /// list, the general sale note, optional customer and payment data, and a large footer
        /// naming the table or sale type with the sale number.
        /// </summary>
        public static void Ticket(ClassSale sale, List<ClassTicketProduct> ticketJson, string printerName) {
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignLeft();

            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            printer.Append("Atiende: " + sale.user.name.ToUpper());

            printer.Append("==========================================");

            foreach (var item in ticketJson)
            {
                // With Texto-Ticket-Grande set, each product block is printed in a wider text size
                // and normal width is restored at the end of the same item, so notes and
                // separators after the loop print at normal size.
                if (bool.Parse(ConfigurationManager.AppSettings["Texto-Ticket-Grande"]))
                {
                    printer.DoubleWidth2();
                }
                printer.BoldMode(item.quantity + "X " + item.name);
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                // ticketOptions entries are appended as they are, with no price.
                foreach (var option in item.ticketOptions)
                {
                    printer.Append(" * " + option);
                }
                if (bool.Parse(ConfigurationManager.AppSettings["Texto-Ticket-Grande"]))
                {
                    printer.NormalWidth();
                }
            }

            // The general note of the sale is printed once, after all products, and only when
            // non-empty.
            if (sale.note != null && sale.note != "")
            {
                printer.Append("============== Nota General ==============");
                printer.BoldMode(sale.note.ToString());
            }

            // ImpresionesTicketDetalleDespacho adds customer data for Despacho and Retiro sales;
            // payments are added only for Despacho, and other sale types get nothing from this
            // block.
            if (bool.Parse(ConfigurationManager.AppSettings["ImpresionesTicketDetalleDespacho"]))
            {
                if (sale.type_sale.ToString() == "Despacho")
                {
                    printer.Append("============= Datos Despacho =============");
                    if (sale.client.lastname != null)
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
                    }
                    else
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString());
                    }
                    // Same phone rule as the bills: empty or 0 is left off.
                    if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
                    {
                        printer.Append("Telefono: " + sale.client.phone.ToString());
                    }
                    if (sale.client.address.address != null && sale.client.address.address != "")
                    {
                        printer.Append("Direccion: " + sale.client.address.address.ToString() + ", " + sale.client.address.state.ToString());
                    }
                    if (sale.client.address.flat != null && sale.client.address.flat != "")
                    {
                        printer.Append("Casa/Dpto: " + sale.client.address.flat.ToString());
                    }
                    if (sale.client.address.note != null)
                    {
                        printer.Append("Notas: " + sale.client.address.note.ToString());
                    }
                    printer.BoldMode("Reparto: " + sale.delivery_provider.ToString());


                } else if (sale.type_sale.ToString() == "Retiro")
                {
                    printer.Append("============== Datos Retiro ==============");
                    if (sale.client.lastname != null)
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
                    }
                    else
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString());
                    }
                    if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
                    {
                        printer.Append("Telefono: " + sale.client.phone.ToString());
                    }
                }

                if (sale.type_sale.ToString() == "Despacho") {
                    printer.Append("=========== Foma Pago Cliente ============");
                    foreach (ClassPayment item in sale.payments)
                    {
                        printer.BoldMode(printer.TextoExtremos(item.name, string.Format(MONEY_FORMAT, item.amount)));
                    }
                }
            }
            printer.Append("==========================================");

            printer.AlignCenter();

            // The footer is centred in a wider size; a sale with a table shows the table name, any
            // other shows its type_sale.
            printer.DoubleWidth3();

            if (sale.table != null)
            {
                printer.BoldMode(sale.table.name.ToString());
            } else {
                printer.BoldMode(sale.type_sale.ToString());
            }
            // The sale id is left-padded with zeros to eight digits, e.g. 1234 becomes 00001234;
            // longer ids print in full since padding never truncates.
            printer.BoldMode(sale.id.ToString().PadLeft(8, '0'));
            printer.NormalWidth();

            printer.AlignLeft();
            printer.NewLines(1);

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Preparation ticket for integrator orders: built from every line in sale.details instead
        /// of a per-station list, shows the integrator's name instead of the staff member, and
        /// prints option names only.
        /// </summary>
        public static void TicketIntegrador(ClassSale sale, string printerName)
        {
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignLeft();

            printer.Append("Fecha: " + sale.created_at.ToString("dd/MM/yyyy HH:mm"));
            // integrator is non-null on the path from parseData, which compares it with a fixed
            // value before calling this.
            printer.Append("Integrador: " + sale.integrator.ToString());

            printer.Append("==========================================");

            foreach (ClassSaleDetail item in sale.details)
            {
                // Same large-text switch as Ticket, applied per item and undone at the end of each
                // item.
                if (bool.Parse(ConfigurationManager.AppSettings["Texto-Ticket-Grande"]))
                {
                    printer.DoubleWidth2();
                }
                printer.BoldMode(item.quantity + "X " + item.name);
                if (item.note != null && item.note != "")
                {
                    printer.Append("NOTA: " + item.note);
                }
                foreach (var option in item.options)
                {
                    printer.Append(" * " + option.name);
                }
                if (bool.Parse(ConfigurationManager.AppSettings["Texto-Ticket-Grande"]))
                {
                    printer.NormalWidth();
                }
            }

            if (sale.note != null && sale.note != "")
            {
                printer.Append("============== Nota General ==============");
                printer.BoldMode(sale.note.ToString());
            }

            // Differs from Ticket in one point: when the switch is on, payments are printed for
            // every sale type, not only Despacho.
            if (bool.Parse(ConfigurationManager.AppSettings["ImpresionesTicketDetalleDespacho"]))
            {
                if (sale.type_sale.ToString() == "Despacho")
                {
                    printer.Append("============= Datos Despacho =============");
                    if (sale.client.lastname != null)
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
                    }
                    else
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString());
                    }
                    if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
                    {
                        printer.Append("Telefono: " + sale.client.phone.ToString());
                    }
                    if (sale.client.address.address != null && sale.client.address.address != "")
                    {
                        printer.Append("Direccion: " + sale.client.address.address.ToString() + ", " + sale.client.address.state.ToString());
                    }
                    if (sale.client.address.flat != null && sale.client.address.flat != "")
                    {
                        printer.Append("Casa/Dpto: " + sale.client.address.flat.ToString());
                    }
                    if (sale.client.address.note != null)
                    {
                        printer.Append("Notas: " + sale.client.address.note.ToString());
                    }
                    printer.BoldMode("Reparto: " + sale.delivery_provider.ToString());


                }
                else if (sale.type_sale.ToString() == "Retiro")
                {
                    printer.Append("============== Datos Retiro ==============");
                    if (sale.client.lastname != null)
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString() + " " + sale.client.lastname.ToString());
                    }
                    else
                    {
                        printer.Append("Nombre: " + sale.client.name.ToString());
                    }
                    if (sale.client.phone != null && sale.client.phone != "" && sale.client.phone != "0")
                    {
                        printer.Append("Telefono: " + sale.client.phone.ToString());
                    }
                }

                printer.Append("=========== Foma Pago Cliente ============");
                foreach (ClassPayment item in sale.payments)
                {
                    printer.BoldMode(printer.TextoExtremos(item.name, string.Format(MONEY_FORMAT, item.amount)));
                }
            }
            printer.Append("==========================================");

            printer.AlignCenter();

            printer.DoubleWidth3();

            if (sale.table != null)
            {
                printer.BoldMode(sale.table.name.ToString());
            }
            else
            {
                printer.BoldMode(sale.type_sale.ToString());
            }
            // Same zero-padded eight-digit sale number as Ticket.
            printer.BoldMode(sale.id.ToString().PadLeft(8, '0'));
            printer.NormalWidth();

            printer.AlignLeft();
            printer.NewLines(1);

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Prints the cash-register closing report: company header, closing folio, opening and
        /// closing times and closing user, then up to four detail sections chosen by appSettings,
        /// then the totals and difference from detailClosed.
        /// </summary>
        public static void CierreCaja(ClassCompany company, ClassUser user, List<ClassDetailCloseSale> closeSales, List<ClassDetailCloseSale> canceledSales, ClassDetailClose detailClosed, List<ClassPayment> detailCashs, List<ClassPayment> detailPayments, List<ClassCashFlow> cashFlows, string printerName) {
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + detailClosed.id.ToString());
            // These timestamps use their type's default ToString, not the dd/MM/yyyy HH:mm pattern
            // used on sale documents.
            printer.Append("Fecha Apertura: " + detailClosed.timestamp_open.ToString());
            printer.Append("Fecha Cierre: " + detailClosed.timestamp_closed.ToString());
            printer.Append("Usuario Cierre: " + user.name.ToUpper());

            printer.NewLines(1);

            // Each detail section has its own switch, and bool.Parse throws on a missing one, so
            // all four settings must be present even when unused.
            if(bool.Parse(ConfigurationManager.AppSettings["ImprimeDetalleMovimientosCaja"])){
                printer.Append("========== Movimientos de Caja ===========");
                foreach (ClassCashFlow item in cashFlows)
                {
                    // Only the type Ingreso prints as positive; every other type gets a minus
                    // before its amount. The date pattern is 16 characters, so PadRight(17) leaves
                    // one space before the type, which is padded to 8.
                    if (item.type == "Ingreso")
                    {
                        printer.BoldMode(printer.TextoExtremos(item.created_at.ToString("dd/MM/yyyy HH:mm").PadRight(17) + " " + item.type.PadRight(8), string.Format(MONEY_FORMAT, item.total)));
                    } else {
                        printer.BoldMode(printer.TextoExtremos(item.created_at.ToString("dd/MM/yyyy HH:mm").PadRight(17) + " " + item.type.PadRight(8), "-" + string.Format(MONEY_FORMAT, item.total)));
                    }
                    // The reason prints on its own line under each movement.
                    printer.Append(item.reason);
                }
            }
            
            if(bool.Parse(ConfigurationManager.AppSettings["ImprimeDetalleDeVentas"])){
                printer.Append("============ Ventas Cerradas =============");
                // Columns: id padded to 5, type_sale to 8, time HH:mm in 5, discount right-aligned
                // in 7 and total right-aligned in 10, with single spaces between, giving 39
                // characters when no value overflows; a wider value pushes the rest of the row
                // right.
                printer.Append("Folio T.Venta  Fecha    Desc    Total");
                foreach (ClassDetailCloseSale item in closeSales)
                {
                    printer.Append(item.id.ToString().PadRight(5) + " " + item.type_sale.PadRight(8) + " " + item.created_at.ToString("HH:mm").PadRight(5) + " " + string.Format(MONEY_FORMAT, item.discount).PadLeft(7) + " " + string.Format(MONEY_FORMAT, item.total).PadLeft(10));
                }
            }

            if(bool.Parse(ConfigurationManager.AppSettings["ImprimeDetalleDeAnulaciones"])){
                printer.Append("============ Ventas Anuladas =============");
                // Cancelled sales use the same column layout but print no header row of their own.
                foreach (ClassDetailCloseSale item in canceledSales)
                {
                    printer.Append(item.id.ToString().PadRight(5) + " " + item.type_sale.PadRight(8) + " " + item.created_at.ToString("HH:mm").PadRight(5) + " " + string.Format(MONEY_FORMAT, item.discount).PadLeft(7) + " " + string.Format(MONEY_FORMAT, item.total).PadLeft(10));
                }
                printer.Append("==========================================");
            }

            if(bool.Parse(ConfigurationManager.AppSettings["ImprimeDetalleDePagos"])){
                printer.Append("============= Resumen Pagos ==============");
                // Payments are listed as given, one line per entry with name and amount.
                foreach (ClassPayment item in detailPayments)
                {
                    printer.Append(printer.TextoExtremos(item.name.ToString(), string.Format(MONEY_FORMAT, item.amount)));
                }

                printer.Append("==========================================");
            }
            
            printer.NewLines(2);
            // These totals are printed as received in detailClosed; the report computes none of
            // them, so Diferencia is whatever the payload holds.
            printer.Append(printer.TextoExtremos("Total Apertura:", string.Format(MONEY_FORMAT, detailClosed.totalOpen)));
            printer.Append(printer.TextoExtremos("Total Movimientos:", string.Format(MONEY_FORMAT, detailClosed.totalCashFlow)));
            printer.Append(printer.TextoExtremos("Total Ventas:", string.Format(MONEY_FORMAT, detailClosed.totalSales)));
            printer.Append(printer.TextoExtremos("Total Propinas:", string.Format(MONEY_FORMAT, detailClosed.totalTip)));
            printer.Append(printer.TextoExtremos("Total Sistema:", string.Format(MONEY_FORMAT, detailClosed.totalSystem)));
            printer.Append(printer.TextoExtremos("Total Cajero:", string.Format(MONEY_FORMAT, detailClosed.totalCashier)));
            printer.BoldMode(printer.TextoExtremos("Diferencia:", string.Format(MONEY_FORMAT, detailClosed.difference)));

            printer.NewLines(3);
            printer.AlignCenter();

            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Prints the opening report: header, opening folio, time and user, one line per entry of
        /// detailCashs, then the opening total from detailOpen.
        /// </summary>
        public static void AperturaCaja(ClassCompany company, ClassUser user, List<ClassPayment> detailCashs, ClassDetailOpen detailOpen, string printerName)
        {
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(2);

            printer.Append("Folio: " + detailOpen.id.ToString());
            printer.Append("Fecha Apertura: " + detailOpen.timestamp_open.ToString());
            printer.Append("Usuario Apertura: " + user.name.ToUpper());

            printer.NewLines(1);

            printer.Append("============ Detalle Apertura ============");

            foreach (ClassPayment item in detailCashs)
            {
                // Each line puts amount, left-justified in 5 columns, then an X, then name passed
                // through MONEY_FORMAT.
                printer.Append(item.amount.ToString().PadRight(5) + " X " + string.Format(MONEY_FORMAT, item.name));
            }

            printer.Append("==========================================");

            // The total comes from detailOpen.totalCash, not from summing the lines above.
            printer.Append(printer.TextoExtremos("Total Apertura:", string.Format(MONEY_FORMAT, detailOpen.totalCash)));

            printer.NewLines(2);
            printer.AlignCenter();

            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Prints a slip for one cash movement: company header, date and user of the movement, the
        /// type with its amount, and the reason.
        /// </summary>
        public static void MovimientoCaja(ClassCompany company, ClassCashFlow cashFlow, string printerName)
        {
            Printer printer = new Printer(printerName, "IBM860");

            printer.AlignCenter();

            printer.Append(company.nickname);
            printer.Append(company.address);
            printer.Append(company.commune);
            printer.Append(company.phone);

            printer.AlignLeft();
            printer.NewLines(1);

            printer.Append("Fecha: " + cashFlow.created_at.ToString("dd/MM/yyyy HH:mm"));
            // cashFlow.user must be present, or ToUpper throws and nothing prints.
            printer.Append("Usuario: " + cashFlow.user.name.ToUpper());

            printer.Append("==========================================");

            // Same sign rule as the closing report: Ingreso prints positive, any other type shows
            // a minus before the amount.
            if (cashFlow.type == "Ingreso")
            {
                printer.BoldMode(printer.TextoExtremos(cashFlow.type, string.Format(MONEY_FORMAT, cashFlow.total)));
            } else {
                printer.BoldMode(printer.TextoExtremos(cashFlow.type, "-" + string.Format(MONEY_FORMAT, cashFlow.total)));
            }

            printer.Append(cashFlow.reason);
            printer.Append("==========================================");

            printer.NewLines(1);

            printer.Append("Nortenor.cl");

            printer.AlignLeft();

            if (bool.Parse(ConfigurationManager.AppSettings["PartialPaperCut"]))
            {
                printer.PartialPaperCut();
            }
            if (bool.Parse(ConfigurationManager.AppSettings["FullPaperCut"]))
            {
                printer.FullPaperCut();
            }

            printer.PrintDocument();
        }

        /// <summary>
        /// Registers a Windows URL protocol named print under HKEY_CLASSES_ROOT, so that a print:
        /// link starts this executable with the whole link as its argument; it does nothing when
        /// the key already exists.
        /// </summary>
        public static void CreateProtocol() {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("print");

            if (key == null) {
                RegistryKey appProd = Registry.ClassesRoot.CreateSubKey("print");
                // The default value names the protocol, and the empty URL Protocol value is what
                // marks the key as a URL scheme for the shell.
                appProd.SetValue(null, "URL:print");
                appProd.SetValue("EditFlags", 2);
                appProd.SetValue("URL Protocol", "");
                RegistryKey shellProd = appProd.CreateSubKey("shell");
                // The shell, open and command keys form the verb path the shell follows to find
                // the command line.
                shellProd.SetValue(null, "open");
                RegistryKey openProd = shellProd.CreateSubKey("open");
                openProd.SetValue(null, "");
                RegistryKey commandProd = openProd.CreateSubKey("command");
                // The executable path and %1 are each quoted so a path with spaces and the link
                // text each arrive as one argument.
                commandProd.SetValue(null, "\"" + Application.ExecutablePath + "\" \"%1\"");
                // Keys are closed innermost first, after all values are written.
                commandProd.Close();
                openProd.Close();
                shellProd.Close();
                appProd.Close();

                // The message box appears only when the keys were just created, not on later runs.
                MessageBox.Show("Protocolo registrado en el SO :)", "PrintApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Closes the key opened for the check; when it was null, nothing is closed.
            key?.Close();
        }

        /// <summary>
        /// Appends one line to a per-day text file, creating the folder and the file on first use.
        /// </summary>
        public static void WriteLog(string strLog)
        {
            StreamWriter sw;
            FileStream fs = null;
            DirectoryInfo di = null;

            string logPath = @"C:\PrintServerNortenor\logs\";

            // The file name carries today's date as month-day-year, so each calendar day starts a
            // new file.
            logPath = logPath + "Log-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";

            FileInfo fi = new FileInfo(logPath);
            di = new DirectoryInfo(fi.DirectoryName);

            // The directory is created before the file, since FileInfo.Create fails when its
            // folder is missing.
            if (!di.Exists)
                di.Create();

            // A new file is opened through Create and an existing one in Append mode, so earlier
            // entries of the day stay.
            if (!fi.Exists)
            {
                fs = fi.Create();
            }
            else
            {
                fs = new FileStream(logPath, FileMode.Append);
            }

            sw = new StreamWriter(fs);
            sw.WriteLine(strLog);
            // Closing the StreamWriter flushes the line and also closes the FileStream it wraps.
            sw.Close();
        }
    }
}

/*
 * Defines the fixed set of desktop commands as one static, read-only list built once when the type
 * is first used. Each entry gives, in order, a dotted identifier, a Turkish label, a Turkish group
 * name, a key-combination string, an optional in-app path and an optional action name. Several
 * paths carry a {package} placeholder segment, while others such as /portal or /garson are plain
 * paths. Entries with neither a path nor an action name, such as search.global or the calculator
 * keys, carry only their label, group and key combination.
 */
using System.Collections.Generic;

namespace BrisaRa.Desktop.Commands;

/// <summary>
/// Single source of truth for all user-facing desktop commands.
/// </summary>
public static class DesktopCommandCatalog
{
    /// <summary>
    /// The getter-only property with an initializer builds the list once, so every caller reads the
    /// same instances, and the read-only interface gives callers no way to add or remove entries.
    /// In the list as given, no two entries share an identifier or a key string; a new entry should
    /// keep that, because anything that looks commands up by either value could otherwise match the
    /// wrong one. Groups appear in contiguous runs, except that search.global sits between the
    /// finance and invoice entries, not with the other workspace entries.
    /// </summary>
    public static IReadOnlyList<DesktopCommand> All { get; } =
    [
        new("voucher.collection", "Tahsilat fişi", "Finans", "Ctrl+T", "/app/{package}/sales/payments-received?desktopAction=add", "CreateCollectionVoucher"),
        new("voucher.payment", "Ödeme / Tediye fişi", "Finans", "Ctrl+Alt+T", "/app/{package}/purchases/payments-made?desktopAction=add", "CreatePaymentVoucher"),
        new("search.global", "Genel arama", "Çalışma alanı", "Ctrl+F", null, null),
        new("invoice.sales", "Satış faturası", "Fatura", "Ctrl+Shift+F", "/app/{package}/sales/invoice/add", "CreateSalesInvoice"),
        new("invoice.purchase", "Alış faturası", "Fatura", "Ctrl+Alt+F", "/app/{package}/purchase/invoice/add", "CreatePurchaseInvoice"),
        new("invoice.list", "Fatura listesi", "Fatura", "Ctrl+Shift+L", "/app/{package}/sales/invoice", null),
        new("workspace.new", "Yeni kayıt", "Çalışma alanı", "Ctrl+N", null, "CreateNew"),
        new("workspace.save", "Aktif formu kaydet", "Çalışma alanı", "Ctrl+S", null, "SaveActiveForm"),
        new("workspace.split", "İki sütunlu görünüm", "Çalışma alanı", "Ctrl+Alt+D2", null, null),
        new("workspace.side", "Sağ paneli aç/kapat", "Çalışma alanı", "Ctrl+Alt+Right", null, null),
        new("tool.calculator", "Muhasebe hesap makinesi", "Araçlar", "Ctrl+K", null, null),
        new("tool.ai", "Yapay zekâ asistanı", "Araçlar", "Ctrl+Shift+A", "/app/desktop/assistant", null),
        new("tool.customerPortal", "Müşteri Portalı", "Araçlar", "Ctrl+Shift+P", "/portal", null),
        new("tool.accountant", "Muhasebeci Portalı", "Araçlar", "Ctrl+Shift+M", "/muhasebeci", null),
        new("tool.waiter", "Garson Paneli", "Araçlar", "Ctrl+Shift+W", "/garson", null),
        new("tool.chef", "Şef Paneli", "Araçlar", "Ctrl+Shift+E", "/sef", null),
        new("tool.courier", "Kurye Paneli", "Araçlar", "Ctrl+Shift+K", "/kurye", null),
        new("calculator.vatAdd", "KDV ekle", "Hesap makinesi", "F2", null, null),
        new("calculator.vatExclude", "KDV hariç tutarı bul", "Hesap makinesi", "Shift+F2", null, null),
        new("calculator.vatExtract", "KDV tutarını ayır", "Hesap makinesi", "Ctrl+F2", null, null),
        new("calculator.discount", "İskonto", "Hesap makinesi", "F3", null, null),
        new("calculator.margin", "Kâr / marj", "Hesap makinesi", "F4", null, null),
        new("calculator.customFunction", "Özel fonksiyonu çalıştır", "Hesap makinesi", "F5", null, null),
        new("calculator.currency", "Döviz çevirici", "Hesap makinesi", "F6", null, null),
        new("calculator.withholding", "Tevkifat", "Hesap makinesi", "F7", null, null),
        new("calculator.stopaj", "Stopaj", "Hesap makinesi", "F8", null, null),
        new("calculator.interest", "Vade farkı / faiz", "Hesap makinesi", "F9", null, null),
        new("calculator.history", "İşlem geçmişi", "Hesap makinesi", "Ctrl+H", null, null),
        new("calculator.print", "Geçmişi yazdır", "Hesap makinesi", "Ctrl+P", null, null),
        new("calculator.copy", "Sonucu kopyala", "Hesap makinesi", "Ctrl+Shift+C", null, null),
        new("calculator.send", "Sonucu aktif alana aktar", "Hesap makinesi", "Ctrl+Enter", null, null),
        new("settings.shortcuts", "Kısayol ayarları", "Ayarlar", "Ctrl+Alt+K", null, null),
        new("web.repair", "Görünüm sorunlarını düzelt", "Ayarlar", "Ctrl+Shift+F5", null, null)
    ];
}

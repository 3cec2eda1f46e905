/*
 * Maps a locale and a pad slot identifier to a display phrase through one static table keyed by
 * lowercase language code. Name normalizes the locale, tries the whole code, then the part before
 * the first hyphen or underscore, then the English row. It then picks one of three phrases by
 * comparing the slot identifier to two fixed strings. Locales hands out the table's keys so
 * calling code can enumerate the covered languages; nothing in this class writes to the table
 * after it is built.
 */
namespace Garvora.Pos.App.Design.Inspector;

/// <summary>The front-door pad's location names, one per cataloged language — the words a cashier sees when the places
/// in the pad are listed. A regional locale falls back to its base language, then to English.</summary>
public static class PosDesignPadSlotWords
{
    /// <summary>
    /// Holds the three phrases of one language in the order AboveTicketDock, AboveCatalog,
    /// BelowCategories; every tuple row in Table must keep that same order, because the conversion
    /// maps by position, not by name.
    /// </summary>
    sealed record Words(string AboveTicketDock, string AboveCatalog, string BelowCategories)
    {
        /// <summary>
        /// Lets each Table row be written as a bare three-string tuple; Item1 through Item3 fill
        /// the properties in declaration order, so swapping two strings in a row swaps the labels
        /// without any error.
        /// </summary>
        public static implicit operator Words((string, string, string) t) => new(t.Item1, t.Item2, t.Item3);
    }

    /// <summary>
    /// Ordinal comparison matches keys exactly, so lookups depend on Name lowercasing the locale
    /// first; a key written here with capitals would never be found.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Words> Table = new(System.StringComparer.Ordinal)
    {
        ["en"] = ("Above the ticket total", "Above the products",            "Below the categories"),
        ["ru"] = ("Над итогом чека",        "Над товарами",                   "Под категориями"),
        ["es"] = ("Sobre el total de la cuenta", "Sobre los productos",       "Bajo las categorías"),
        ["pt"] = ("Acima do total da comanda", "Acima dos produtos",          "Abaixo das categorias"),
        ["ka"] = ("ჩეკის ჯამის ზემოთ",       "საქონლის ზემოთ",                "კატეგორიების ქვემოთ"),
        ["fr"] = ("Au-dessus du total du ticket", "Au-dessus des produits",   "Sous les catégories"),
        ["id"] = ("Di atas total struk",    "Di atas produk",                 "Di bawah kategori"),
        ["de"] = ("Über der Bonsumme",      "Über den Produkten",             "Unter den Kategorien"),
        ["vi"] = ("Trên tổng phiếu",        "Trên sản phẩm",                  "Dưới danh mục"),
        ["it"] = ("Sopra il totale del conto", "Sopra i prodotti",            "Sotto le categorie"),
        ["pl"] = ("Nad sumą rachunku",      "Nad produktami",                 "Pod kategoriami"),
        ["uz"] = ("Chek jami ustida",       "Mahsulotlar ustida",             "Kategoriyalar ostida"),
        ["sq"] = ("Mbi totalin e faturës",  "Mbi produktet",                  "Nën kategoritë"),
        ["ro"] = ("Deasupra totalului bonului", "Deasupra produselor",        "Sub categorii"),
        ["nl"] = ("Boven het bontotaal",    "Boven de producten",             "Onder de categorieën"),
        ["mt"] = ("Fuq it-total tal-irċevuta", "Fuq il-prodotti",             "Taħt il-kategoriji"),
        ["sv"] = ("Ovanför kvittots totalsumma", "Ovanför produkterna",       "Under kategorierna"),
        ["no"] = ("Over kvitteringens total", "Over produktene",              "Under kategoriene"),
        ["da"] = ("Over bonens total",      "Over produkterne",               "Under kategorierne"),
        ["fi"] = ("Kuitin summan yläpuolella", "Tuotteiden yläpuolella",      "Luokkien alapuolella"),
        ["cs"] = ("Nad součtem účtenky",    "Nad produkty",                   "Pod kategoriemi"),
        ["hu"] = ("A nyugta végösszege felett", "A termékek felett",          "A kategóriák alatt"),
        ["hr"] = ("Iznad ukupnog iznosa računa", "Iznad proizvoda",           "Ispod kategorija"),
        ["lt"] = ("Virš čekio sumos",       "Virš produktų",                  "Po kategorijomis"),
        ["ms"] = ("Di atas jumlah resit",   "Di atas produk",                 "Di bawah kategori"),
        ["uk"] = ("Над підсумком чека",     "Над товарами",                   "Під категоріями"),
        ["kk"] = ("Чек қорытындысының үстінде", "Тауарлардың үстінде",       "Санаттардың астында"),
        ["sr"] = ("Изнад укупног износа рачуна", "Изнад производа",          "Испод категорија"),
        ["mk"] = ("Над вкупната сума",      "Над производите",                "Под категориите"),
        ["bg"] = ("Над общата сума на бележката", "Над продуктите",           "Под категориите"),
        ["zh"] = ("小票总额上方",            "商品上方",                       "分类下方"),
        ["hi"] = ("रसीद के कुल के ऊपर",      "उत्पादों के ऊपर",                "श्रेणियों के नीचे"),
        ["ar"] = ("فوق إجمالي الإيصال",      "فوق المنتجات",                  "أسفل الفئات"),
        ["bn"] = ("রসিদের মোটের উপরে",      "পণ্যের উপরে",                      "বিভাগের নিচে"),
        ["ur"] = ("رسید کے کل کے اوپر",      "مصنوعات کے اوپر",                "زمرہ جات کے نیچے"),
        ["ja"] = ("伝票合計の上",            "商品一覧の上",                     "カテゴリーの下"),
        ["ko"] = ("영수증 합계 위",          "상품 위",                        "카테고리 아래"),
        ["fa"] = ("بالای جمع رسید",          "بالای محصولات",                  "زیر دسته\u200Cها"),
        ["he"] = ("מעל סך הקבלה",             "מעל המוצרים",                    "מתחת לקטגוריות"),
        ["el"] = ("Πάνω από το σύνολο της απόδειξης", "Πάνω από τα προϊόντα", "Κάτω από τις κατηγορίες"),
        ["th"] = ("เหนือยอดรวมใบเสร็จ",     "เหนือสินค้า",                     "ใต้หมวดหมู่"),
        ["tr"] = ("Fiş toplamının üstünde", "Ürünlerin üstünde",              "Kategorilerin altında"),
        ["az"] = ("Çekin yekun məbləğinin üstündə", "Məhsulların üstündə",    "Kateqoriyaların altında"),
        ["hy"] = ("Կտրոնի ընդհանուր գումարի վերևում", "Ապրանքների վերևում",  "Կատեգորիաների ներքևում"),
        ["ab"] = ("Над итогом чека",        "Над товарами",                   "Под категориями"),
    };

    public static string Name(string slot, string? locale)
    {
        // A null locale becomes an empty string, which is not among the table keys, so it ends at
        // English; for example, " PT-BR " becomes "pt-br".
        var key = (locale ?? "").Trim().ToLowerInvariant();
        // Tried in order: the full code, then the text before the first '-' or '_', then the "en"
        // row. For "pt-br" there is no full-code row, the split gives "pt", and the Portuguese
        // phrases are used; "xx-yy" finds neither and falls to English. Split always yields at
        // least one element, so the [0] index cannot fail.
        var words = Table.GetValueOrDefault(key) ?? Table.GetValueOrDefault(key.Split('-', '_')[0]) ?? Table["en"];
        // Only "aboveCatalog" and "belowCategories" are matched, case-sensitively; every other
        // slot value, including a misspelled one, gets the AboveTicketDock phrase.
        return slot == "aboveCatalog" ? words.AboveCatalog : slot == "belowCategories" ? words.BelowCategories : words.AboveTicketDock;
    }

    /// <summary>
    /// The collection expression builds a new collection from the keys on each read, so changes to
    /// it never reach the table; its order follows the dictionary's enumeration.
    /// </summary>
    public static IReadOnlyCollection<string> Locales => [.. Table.Keys];
}

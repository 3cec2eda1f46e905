/*
 * Picks the localized texts for the bridge unpair confirmation and the port-range message from an
 * interface language tag. For reduces the tag to its lowercase primary subtag, maps "ge" onto
 * "ka", and looks the code up in a static table. Any code without a table entry, including null or
 * empty input, gets the English set.
 */
using System.Collections.Generic;

namespace Garvora.Pos.App.Screens;

/// <summary>Bridge unpair and port texts, per interface language; English when the language is unknown.</summary>
internal sealed record BridgeTexts(string UnpairTitle, string UnpairBody, string PortInvalid)
{
    public static BridgeTexts For(string lang)
    {
        // A null tag becomes an empty string, which matches no key and so falls through to
        // English. Lowercasing lets "DE" and "de" find the same entry.
        var code = (lang ?? "").ToLowerInvariant();
        // Only the first '-' or '_' matters, so region and script parts are dropped. For example,
        // "pt_BR" becomes "pt" and "zh-Hant-TW" becomes "zh".
        int cut = code.IndexOfAny(new[] { '-', '_' });
        if (cut >= 0)
            code = code.Substring(0, cut);
        // The table has no "ge" key, so this alias is the only way a "ge" tag reaches the "ka"
        // texts instead of English.
        if (code == "ge")
            code = "ka";
        // Unknown codes return the shared English instance rather than null. "en" also lands here,
        // because English is deliberately not a key in the table.
        return Locales.TryGetValue(code, out var texts) ? texts : En;
    }

    /// <summary>
    /// Keys must be lowercase primary subtags without '-' or '_'. For trims every input to that
    /// form, so a key like "pt-BR" or "RU" could never be matched. Lookup uses the dictionary's
    /// default ordinal comparison.
    /// </summary>
    private static readonly Dictionary<string, BridgeTexts> Locales = new()
    {
        ["ru"] = new BridgeTexts("Отвязать мост?", "Касса перестанет работать с оборудованием этого моста. Чтобы привязать снова, понадобятся его адрес и новый PIN с того компьютера.", "Порт — число от 1 до 65535"),
        ["ka"] = new BridgeTexts("გავაუქმოთ ხიდთან კავშირი?", "სალარო ამ ხიდის მოწყობილობებთან აღარ იმუშავებს. ხელახლა დასაკავშირებლად საჭირო იქნება მისი მისამართი და ახალი PIN იმ კომპიუტერიდან.", "პორტი — რიცხვი 1-დან 65535-მდე"),
        ["tr"] = new BridgeTexts("Köprü bağlantısı kaldırılsın mı?", "Kasa bu köprünün cihazlarıyla çalışmayı bırakır. Yeniden bağlamak için adresi ve o bilgisayardan yeni bir PIN gerekir.", "Port 1 ile 65535 arasında bir sayı olmalı"),
        ["es"] = new BridgeTexts("¿Desvincular el puente?", "La caja dejará de trabajar con los equipos de este puente. Para vincularlo de nuevo harán falta su dirección y un PIN nuevo de ese ordenador.", "El puerto es un número del 1 al 65535"),
        ["pt"] = new BridgeTexts("Desvincular a ponte?", "O caixa deixará de trabalhar com os equipamentos desta ponte. Para vincular de novo serão necessários o endereço e um novo PIN desse computador.", "A porta é um número de 1 a 65535"),
        ["de"] = new BridgeTexts("Bridge trennen?", "Die Kasse arbeitet dann nicht mehr mit den Geräten dieser Bridge. Zum erneuten Koppeln werden ihre Adresse und eine neue PIN von jenem Computer benötigt.", "Port: eine Zahl von 1 bis 65535"),
        ["fr"] = new BridgeTexts("Dissocier le pont ?", "La caisse ne travaillera plus avec les équipements de ce pont. Pour l’associer de nouveau, il faudra son adresse et un nouveau PIN affiché sur cet ordinateur.", "Le port est un nombre de 1 à 65535"),
        ["it"] = new BridgeTexts("Scollegare il bridge?", "La cassa smetterà di lavorare con i dispositivi di questo bridge. Per ricollegarlo serviranno il suo indirizzo e un nuovo PIN da quel computer.", "La porta è un numero da 1 a 65535"),
        ["pl"] = new BridgeTexts("Odłączyć most?", "Kasa przestanie pracować z urządzeniami tego mostu. Aby połączyć ponownie, potrzebne będą jego adres i nowy PIN z tamtego komputera.", "Port to liczba od 1 do 65535"),
        ["uk"] = new BridgeTexts("Відв’язати міст?", "Каса перестане працювати з обладнанням цього моста. Щоб прив’язати знову, знадобляться його адреса та новий PIN з того комп’ютера.", "Порт — число від 1 до 65535"),
        ["hy"] = new BridgeTexts("Անջատե՞լ կամուրջը", "Դրամարկղն այլևս չի աշխատի այս կամրջի սարքերի հետ։ Նորից կապելու համար պետք կլինեն դրա հասցեն և նոր PIN այն համակարգչից։", "Պորտը 1-ից 65535 թիվ է"),
        ["az"] = new BridgeTexts("Körpü ilə əlaqə ləğv edilsin?", "Kassa bu körpünün avadanlığı ilə işləməyəcək. Yenidən qoşmaq üçün onun ünvanı və həmin kompüterdən yeni PIN lazım olacaq.", "Port 1-dən 65535-ə qədər ədəddir"),
        ["kk"] = new BridgeTexts("Көпірді ажырату керек пе?", "Касса осы көпірдің жабдығымен жұмыс істемейді. Қайта байланыстыру үшін оның мекенжайы мен сол компьютерден жаңа PIN қажет болады.", "Порт — 1-ден 65535-ке дейінгі сан"),
        ["zh"] = new BridgeTexts("取消与网桥的配对？", "收银机将不再使用该网桥的设备。重新配对需要它的地址和那台电脑上显示的新 PIN。", "端口为 1 到 65535 之间的数字"),
        ["ar"] = new BridgeTexts("إلغاء ربط الجسر؟", "لن يعمل الكاشير مع أجهزة هذا الجسر. لإعادة الربط ستحتاج إلى عنوانه ورمز PIN جديد من ذلك الحاسوب.", "المنفذ رقم من 1 إلى 65535"),
    };

    /// <summary>
    /// Kept outside the table so it serves only as the fallback. Each field matches the record's
    /// order: title, body, port message.
    /// </summary>
    private static readonly BridgeTexts En = new("Unpair the bridge?", "The register will stop working with this bridge’s hardware. To pair again you will need its address and a new PIN from that computer.", "Port must be a number from 1 to 65535");
}

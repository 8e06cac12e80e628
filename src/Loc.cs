/*
 * Translates the client's English interface strings by looking each one up in a single dictionary
 * that maps English text to the active language's text. Reload fills that dictionary from the
 * built-in Portuguese block when the code is "pt", then from an optional per-language file in the
 * BepInEx config folder, whose lines override the built-in ones. T runs the first Reload lazily.
 * After that, at most about once a second, it compares the current language with the one the
 * dictionary was built for, so a settings change takes effect on a later call. Text with no entry
 * comes back unchanged, so English needs no file at all.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TalentForge;

/// <summary>
/// Client translation. Every Text element passes through Loc.T when it is written; file lines are
/// "English text = translated text".
/// </summary>
public static class Loc
{
    /// <summary>
    /// False until the first Reload has run; T uses it to force that first load on its very first
    /// call, whatever the time.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// The language code the dictionary was last built for; T reloads as soon as Language no longer
    /// equals it.
    /// </summary>
    private static string _mapLanguage;
    /// <summary>
    /// Unscaled time after which T next compares languages; it starts at zero, so the first call
    /// after start-up is also due for a check.
    /// </summary>
    private static float _nextCheck;

    /// <summary>The active language code ("pt", "en", ...).</summary>
    public static string Language
    {
        // Resolves the code afresh on every read, so a change to the config setting or to the
        // game's language shows up at T's next check.
        get
        {
            // With no config entry available, the setting counts as "auto".
            string chosen = TalentForgePlugin.Language != null ? TalentForgePlugin.Language.Value : "auto";
            if (chosen == "auto")
            {
                // Prefers the game's own selected language, and falls back when
                // Localization.instance is null or returns an empty name.
                string game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                // The fallback reads the saved "language" preference, defaulting to "English",
                // which CodeOf turns into "en".
                return CodeOf(string.IsNullOrEmpty(game) ? PlayerPrefs.GetString("language", "English") : game);
            }
            // Any other setting is used verbatim as the code, so "de" reads TalentForge.de.txt,
            // and only the exact value "pt" gets the built-in text.
            return chosen;
        }
    }

    /// <summary>
    /// Maps a language name to a two-letter code by prefix, so every name starting with
    /// "Portuguese" maps to "pt". The checks run in order and the first match wins. Names matching
    /// none become "en"; nothing is built in for it, so only TalentForge.en.txt, if present, feeds
    /// the dictionary.
    /// </summary>
    private static string CodeOf(string game)
    {
        if (game.StartsWith("Portuguese")) return "pt";
        if (game.StartsWith("Spanish")) return "es";
        if (game.StartsWith("French")) return "fr";
        if (game.StartsWith("German")) return "de";
        if (game.StartsWith("Italian")) return "it";
        if (game.StartsWith("Russian")) return "ru";
        if (game.StartsWith("Polish")) return "pl";
        if (game.StartsWith("Turkish")) return "tr";
        if (game.StartsWith("Chinese")) return "zh";
        if (game.StartsWith("Japanese")) return "ja";
        if (game.StartsWith("Korean")) return "ko";
        return "en";
    }

    /// <summary>Drop everything and re-read the active language's file.</summary>
    public static void Reload()
    {
        // Clearing first means entries from the previous language do not survive a switch. Going
        // from "pt" to "en", for example, skips the built-in block, and without the clear the
        // Portuguese entries would still be returned.
        Map.Clear();
        // Read once so that the built-in text check, the file name and _mapLanguage all agree,
        // even if the setting changes during the reload.
        string language = Language;
        // Recorded before parsing, so a failed file read still counts as loaded for this language
        // and T does not retry it every second.
        _mapLanguage = language;

        // Shipped translation for the bundled language, so it works with no file at all.
        if (language == "pt")
            Parse(@"
# window
Talent Tree=Árvore de Talentos
Points: {0} available  /  {1} total  ({2} spent)=Pontos: {0} disponíveis  /  {1} no total  ({2} gastos)
Respec=Redefinir
Center view=Centralizar
Close=Fechar
Builds=Builds
Next=Próximo
Totals=Totais
Branch: {0}=Ramo: {0}
All=Todos
Search...=Buscar...
Start=Início
All nodes were refunded.=Todos os nós foram devolvidos.
Start of the tree=Início da árvore
(start of the tree)=(início da árvore)
Rank {0}/{1} - click to add a rank, right click to remove one=Rank {0}/{1} - clique para somar um rank, botão direito para remover um
Max rank {0}/{1}=Rank máximo {0}/{1}
Taken=Tomado
 (right click to refund)= (botão direito para devolver)
Available - click to take=Disponível - clique para tomar
Locked - take a connected node first=Bloqueado - tome antes um nó conectado
Minor=Comum
Notable=Raro
Keystone=Chave
point=ponto
points=pontos
per rank, up to rank {0}=por rank, até o rank {0}
Nothing to take right now.=Nada para tomar agora.
Totals (hover a node to preview)=Totais (passe o mouse num nó para prévia)
(nothing taken yet)=(nada tomado ainda)

# messages
The origin is always yours.=A origem é sempre sua.
{0} is already taken.={0} já foi tomado.
{0} is already at its maximum rank ({1}).={0} já está no rank máximo ({1}).
{0} is not connected to your tree yet.={0} ainda não está conectado à sua árvore.
Not enough points for {0} (needs {1}, you have {2}).=Pontos insuficientes para {0} (precisa de {1}, você tem {2}).
{0} taken: {1}.={0} tomado: {1}.
{0} rank {1}/{2}: {3} per rank.={0} rank {1}/{2}: {3} por rank.
{0} is not taken.={0} não foi tomado.
{0} holds up other nodes. Refund those first, or use Respec.={0} sustenta outros nós. Devolva-os antes, ou use Redefinir.
{0} refunded ({1} point(s) back).={0} devolvido ({1} ponto(s) de volta).
The server restored your talents.=O servidor restaurou seus talentos.
TalentForge: talents were reset (points dropped below what was spent)=TalentForge: os talentos foram redefinidos (os pontos ficaram abaixo do que foi gasto)

# builds
Build name=Nome da build
Save=Salvar
Load=Carregar
Slot {0}: {1}=Espaço {0}: {1}
(empty)=(vazio)
{0} ({1} nodes, {2} points)={0} ({1} nós, {2} pontos)
Export=Exportar
Import=Importar
Paste a code here=Cole um código aqui
Saved the build in slot {0}.=Build salva no espaço {0}.
Build loaded.=Build carregada.
Not enough points for that build.=Pontos insuficientes para essa build.
Invalid code.=Código inválido.
Code ready: copy it from the box.=Código pronto: copie-o da caixa.
That slot is empty.=Esse espaço está vazio.
Build {0}=Build {0}

# effects
melee damage=dano corpo a corpo
bow/crossbow damage=dano de arco/besta
spell damage=dano de magia
all damage=todo o dano
max health=vida máxima
max stamina=estamina máxima
max eitr=eitr máximo
run speed=velocidade de corrida
sword damage=dano de espada
axe damage=dano de machado
mace damage=dano de maça
knife damage=dano de faca
bow damage=dano de arco
crossbow damage=dano de besta
elemental magic damage=dano de magia elemental
blood magic damage=dano de magia de sangue
experience gained=experiência ganha
armor from equipped items=armadura dos itens equipados
mining damage=dano de mineração
woodcutting damage=dano de corte de madeira
harvest yield=rendimento da colheita
food duration=duração da comida
fishing skill levels=níveis de pesca
life steal=roubo de vida
health per second=vida por segundo
stamina regeneration=regeneração de estamina
elemental resistance=resistência elemental
chance to not use ammo=chance de não gastar munição

# branches
Swords=Espadas
Knives=Facas
Axes=Machados
Maces=Maças
Bows=Arcos
Crossbows=Bestas
Elemental Magic=Magia Elemental
Blood Magic=Magia de Sangue
Mining=Mineração
Woodcutting=Corte de Madeira
Farming=Agricultura
Cooking=Culinária
Fishing=Pesca
Crossroads=Encruzilhadas

# perks
Every 5th sword hit deals +75% damage=Todo 5º golpe de espada causa +75% de dano
Melee hits while crouching deal +40% damage=Golpes corpo a corpo agachado causam +40% de dano
Axe hits deal +40% damage to enemies below 25% health=Golpes de machado causam +40% de dano a inimigos com menos de 25% de vida
Mace hits have +50% stagger power=Golpes de maça têm +50% de poder de atordoamento
Bow hits deal +30% damage to targets farther than 20 m=Tiros de arco causam +30% de dano a alvos além de 20 m
Crossbow hits deal +25% damage to enemies above 90% health=Tiros de besta causam +25% de dano a inimigos com mais de 90% de vida
15% chance for elemental spells to deal double damage=15% de chance de magias elementais causarem dano dobrado
Each blood magic hit restores 2 eitr=Cada golpe de magia de sangue restaura 2 de eitr
Each pickaxe hit restores 2 stamina=Cada golpe de picareta restaura 2 de estamina
Each axe hit on a tree restores 2 health=Cada golpe de machado numa árvore restaura 2 de vida
20% chance to double what you harvest=20% de chance de dobrar o que você colhe
Eating restores 10% of your max health at once=Comer restaura 10% da sua vida máxima de uma vez
35% less stamina used while swimming=35% menos estamina gasta ao nadar

# node names: swords
Fine Edge=Fio Fino
Steel Nerve=Nervos de Aço
Duelist=Duelista
Keen Blade=Lâmina Afiada
Footwork=Jogo de Pernas
Blademaster=Mestre das Lâminas
Honed Steel=Aço Polido
Second Wind=Segundo Fôlego
Sword Saint=Santo da Espada
Edge Eternal=Gume Eterno
Parry=Aparar
Riposte=Contra-ataque
Swordmaster=Mestre Espadachim
Cleave=Talhar
Blade Dancer=Dançarino de Lâminas
Gambeson=Gibão
Breath Control=Controle da Respiração
Fencer Poise=Postura de Esgrimista
Chainmail=Cota de Malha
Veteran Duelist=Duelista Veterano

# knives
Quick Stab=Estocada Rápida
Light Foot=Pé Leve
Assassin=Assassino
Backstab=Facada nas Costas
Silent Breath=Respiração Silenciosa
Shadow Blade=Lâmina da Sombra
Nick=Corte Leve
Patience=Paciência
Cutthroat=Degolador
Phantom=Fantasma
Slice=Fatiar
Precision=Precisão
Dagger Dancer=Dançarino da Adaga
Deep Cut=Corte Profundo
Throat Slitter=Corta-Gargantas
Nimble=Ágil
Lungs=Pulmões
Evasion=Evasão
Leathers=Couros
Ghost Walk=Passo Fantasma

# axes
Hatchet=Machadinha
Thick Neck=Pescoço Grosso
Axeman=Machadeiro
Heavy Swing=Golpe Pesado
Steel Hide=Pele de Aço
Berserker=Berserker
Reaver=Saqueador
Plate Wall=Muralha de Placas
Skullsplitter=Racha-Crânios
Axe Lord=Senhor do Machado
Hew=Lascar
Splitter=Rachador
Executioner=Carrasco
Brutal Chop=Golpe Brutal
Bearded Axe=Machado Barbado
Hardy=Robusto
Armored Hide=Pele Blindada
Bulwark=Baluarte
Iron Skin=Pele de Ferro
Warlord Mail=Malha do Senhor da Guerra

# maces
Mace Training=Treino de Maça
Sturdy=Resistente
Crusher=Esmagador
Blunt Force=Força Bruta
Guard=Guarda
Pounder=Martelador
Skull Cracker=Quebra-Crânios
Shrug Off=Ignorar
Hammer Fall=Queda do Martelo
Earthshaker=Abalador
Bash=Pancada
Crush=Esmagar
Pulveriser=Pulverizador
Stagger=Atordoar
Shatter=Estilhaçar
Vital=Vital
Iron Plates=Placas de Ferro
Fortitude=Fortitude
Padded Armor=Armadura Acolchoada
Immovable=Inabalável

# bows
Steady Aim=Mira Firme
Quick Feet=Pés Ligeiros
Marksman=Atirador
Draw Strength=Força do Saque
Deep Breath=Fôlego Profundo
Hawkeye=Olho de Falcão
Longshot=Tiro Longo
Fleet=Veloz
Deadeye=Olho Mortal
Apex Hunter=Caçador Supremo
Taut String=Corda Tensa
Tracker=Rastreador
Bowmaster=Mestre do Arco
Barbed Shot=Flecha Farpada
Sniper=Franco-Atirador
Light Step=Passo Leve
Stamina Draw=Saque Resistente
Skirmisher=Escaramuçador
Sprinter=Velocista
Wind Runner=Corredor do Vento

# crossbows
Loaded=Carregada
Padded Vest=Colete Acolchoado
Bolt Thrower=Lança-Virotes
Heavy Bolt=Virote Pesado
Strong Back=Costas Fortes
Siege Engineer=Engenheiro de Cerco
Rapid Reload=Recarga Rápida
Stand Firm=Firmeza
Ballista=Balista
Arbalist Supreme=Besteiro Supremo
Windlass=Molinete
Piercing Bolt=Virote Perfurante
Sapper=Sapador
Crank=Manivela
Doom Bolt=Virote da Perdição
Brigandine=Brigantina
Strong Arms=Braços Fortes
Sentry=Sentinela
Plate Vest=Colete de Placas
Fortress=Fortaleza

# elemental
Spark=Faísca
Clear Mind=Mente Clara
Pyromancer=Piromante
Frost Touch=Toque Gélido
Deep Well=Poço Profundo
Stormcaller=Evocador de Tempestades
Embers=Brasas
Inner Calm=Calma Interior
Tempest=Tempestade
Archmage=Arquimago
Ember=Brasa
Chill=Calafrio
Elementalist=Elementalista
Lightning=Relâmpago
Inferno=Inferno
Eitr Pool=Reserva de Eitr
Vital Ward=Proteção Vital
Eitr Flow=Fluxo de Eitr
Hearty=Rijo
Eitr Font=Fonte de Eitr

# blood
Blood Rite=Rito de Sangue
Crimson Mind=Mente Carmesim
Hemomancer=Hemomante
Siphon=Sifão
Dark Well=Poço Sombrio
Bloodcaller=Invocador de Sangue
Sanguine=Sanguíneo
Crimson Shell=Casca Carmesim
Exsanguinate=Exsanguinar
Sanguine Lord=Senhor Sanguíneo
Bleed=Sangrar
Leech=Sanguessuga
Bloodcaster=Lançador de Sangue
Hex=Maldição
Crimson Pact=Pacto Carmesim
Dark Eitr=Eitr Sombrio
Scab Armor=Armadura de Casca
Red Font=Fonte Rubra
Bone Plating=Placas de Osso
Eternal Thirst=Sede Eterna

# mining
Pick Swing=Golpe de Picareta
Strong Lungs=Pulmões Fortes
Prospector=Prospector
Rock Breaker=Quebra-Rochas
Hardy Miner=Minerador Robusto
Deep Delver=Explorador Profundo
Ore Sense=Faro de Minério
Cave Hardened=Curtido nas Cavernas
Mountain Heart=Coração da Montanha
Mine Lord=Senhor da Mina
Pickaxe Grip=Empunhadura da Picareta
Geology=Geologia
Master Miner=Mestre Minerador
Vein Finder=Caçador de Veios
Stone Breaker=Quebra-Pedras
Endurance=Resistência
Tunnel Rat=Rato de Túnel
Tough Hide=Pele Dura
Dwarf Blood=Sangue Anão

# woodcutting
Chop=Cortar
Lumber Lungs=Pulmões de Lenhador
Woodsman=Lenhador
Clean Cut=Corte Limpo
Bark Skin=Pele de Casca
Forester=Guarda Florestal
Timber=Madeira
Thick Bark=Casca Grossa
Fell Giant=Derrubar Gigantes
Lumber Lord=Senhor da Lenha
Sharp Hatchet=Machadinha Afiada
Grain Reader=Leitor de Veios
Master Logger=Mestre Lenhador
Axe Rhythm=Ritmo do Machado
Giant Slayer=Matador de Gigantes
Steady Stride=Passada Firme
Bush Whacker=Abre-Trilhas
Wood Armor=Armadura de Madeira
Hardy Lumberjack=Lenhador Robusto

# farming
Green Thumb=Mão Verde
Hardy Farmer=Fazendeiro Robusto
Gardener=Jardineiro
Rich Soil=Solo Rico
Brisk Walk=Caminhada Ágil
Harvester=Colhedor
Bountiful=Farto
Field Stride=Passo no Campo
Abundance=Abundância
Harvest Lord=Senhor da Colheita
Seed Sower=Semeador
Fertilizer=Fertilizante
Master Farmer=Mestre Fazendeiro
Forager=Coletor
Cornucopia=Cornucópia
Farm Health=Saúde do Campo
Quick Steps=Passos Rápidos
Sturdy Boots=Botas Firmes
Healthy Diet=Dieta Saudável
Country Legs=Pernas do Campo

# cooking
Simmer=Ferver Lento
Hearty Meals=Refeições Fartas
Cook=Cozinheiro
Slow Roast=Assado Lento
Full Belly=Barriga Cheia
Chef=Chef
Seasoning=Tempero
Second Helping=Repetição
Feast=Banquete
Head Chef=Chef Executivo
Stew Pot=Caldeirão
Recipe=Receita
Master Cook=Mestre Cozinheiro
Spice Rack=Prateleira de Temperos
Banquet=Festim
Appetite=Apetite
Energy Bites=Petiscos de Energia
Sturdy Stomach=Estômago Firme
Filling Meal=Refeição Substancial
Iron Stomach=Estômago de Ferro

# fishing
Cast=Lançar
Light Feet=Pés Leves
Angler=Pescador
Steady Hands=Mãos Firmes
Fisherman=Pescador Experiente
Lucky Bait=Isca da Sorte
Calm Waters=Águas Calmas
Deep Sea=Mar Profundo
Fish Whisperer=Sussurrador de Peixes
Bait Craft=Arte da Isca
Reel In=Recolher
Master Angler=Mestre Pescador
Hooked=Fisgado
Legendary Catch=Pesca Lendária
Shore Walker=Andarilho da Costa
Long Cast=Lançamento Longo
Dock Runner=Corredor do Cais
Tireless Angler=Pescador Incansável
Sea Legs=Pernas de Marinheiro

# crossroads
Veteran=Veterano
Vigor=Vigor
Plating=Blindagem
Pathfinder=Desbravador
Resolve=Determinação
Insight=Percepção
Scholar=Estudioso
Toughness=Dureza
Hardened=Calejado
Wanderer=Andarilho
Lore=Saber
Adventurer=Aventureiro
Survivor=Sobrevivente
Tireless=Incansável
Ironclad=Encouraçado
Trailblazer=Pioneiro
Warbringer=Belicista
Arcane Scholar=Estudioso Arcano
Vampiric=Vampírico
Stalwart=Leal
Delver=Explorador
Homesteader=Colono
Gourmand=Gourmet
Old Hand=Mão Experiente
Hale=Saudável
Vigorous=Vigoroso
Mindful=Atento
Lithe=Esguio
Focused=Focado
Robust=Robusto
Spry=Lépido
Attuned=Sintonizado
Energetic=Energético
Clear Head=Cabeça Limpa
Stout=Parrudo
Mending=Cura
Second Breath=Novo Fôlego
Swift=Rápido
Warded=Protegido
Padded=Acolchoado
Recovery=Recuperação
Catch Breath=Recobrar Fôlego
Fleet Foot=Pé Veloz
Resilient=Resiliente
Steadfast=Firme
Rejuvenation=Rejuvenescimento
Stamina Flow=Fluxo de Estamina
Quick Step=Passo Rápido
");

        // The file name embeds the code, e.g. TalentForge.pt.txt for "pt". It is parsed after the
        // built-in block, so its lines replace built-in ones with the same English key and add any
        // others.
        string path = Path.Combine(BepInEx.Paths.ConfigPath, $"TalentForge.{language}.txt");
        try
        {
            // A missing file is normal and leaves only the built-in entries, or none for languages
            // without any.
            if (File.Exists(path)) Parse(File.ReadAllText(path));
        }
        catch (System.Exception error)
        {
            // On a read error the entries already parsed stay in place and the problem is only
            // logged, so the interface keeps whatever translation was loaded.
            TalentForgePlugin.Log.LogWarning($"TalentForge: could not read the translation file: {error.Message}");
        }
        // Set even after a failure, so T's first-load path runs only once; later reloads come only
        // from a change of language code.
        _ready = true;
    }

    /// <summary>
    /// Reads one entry per line in the form English=translation, applying the same rules to the
    /// built-in block and to files.
    /// </summary>
    private static void Parse(string text)
    {
        // Splitting on '\n' alone handles both line-ending styles once the '\r' is trimmed below.
        foreach (string raw in text.Split('\n'))
        {
            // Only carriage returns are trimmed, not spaces, because keys such as " (right click
            // to refund)" keep their leading space to match the exact text passed to T.
            string line = raw.Trim('\r');
            // Blank lines and lines starting with '#' are section headings or comments; the blank
            // first line of the built-in block is skipped here too.
            if (line.Length == 0 || line[0] == '#') continue;
            // The first '=' splits the line, so an English key cannot contain '=' but a
            // translation can.
            int split = line.IndexOf('=');
            // A line with no '=', or one starting with it, gives a split of -1 or 0 and is
            // ignored. A repeated key keeps its last value, and a literal backslash-n in the
            // translation becomes a real line break.
            if (split > 0) Map[line.Substring(0, split)] = line.Substring(split + 1).Replace("\\n", "\n");
        }
    }

    /// <summary>The translation, or the English text when there is none.</summary>
    public static string T(string english)
    {
        // Reloads when the language changes, so switching it in settings works
        // without a restart. Checked roughly once a second, never per frame.
        if (!_ready || Time.unscaledTime > _nextCheck)
        {
            // The next check is scheduled before any reload. Unscaled time keeps it running while
            // the game's time scale is zero. A call at 10.2 s schedules the next check at 11.2 s,
            // and calls in between go straight to the lookup.
            _nextCheck = Time.unscaledTime + 1f;
            // Only a real change of code reloads; when the setting and the game's language are
            // unchanged, the check costs just one Language read.
            if (!_ready || Language != _mapLanguage) Reload();
        }
        // Null passes through as null. Text with no entry comes back as the English given, which
        // is every string when the language has no built-in text and no file.
        return english != null && Map.TryGetValue(english, out string translated) ? translated : english;
    }

    /// <summary>T + string.Format, for lines with {0} placeholders.</summary>
    public static string F(string english, params object[] args) => string.Format(T(english), args);

    /// <summary>english = translated, in TalentForge.{lang}.txt.</summary>
    private static readonly Dictionary<string, string> Map = new Dictionary<string, string>();
}

/*
 * Lists the current company's tomadores from the database, filters them by typed text, and edits
 * one through a form whose fields are separate observable properties. Choosing an item copies its
 * tomador into the fields. Saving validates them, finds or creates the matching Tomador row,
 * writes it and reloads the list. Typing a full numeric CNPJ or an 8-digit CEP starts a background
 * BrasilAPI lookup that fills the form. The _ultimo fields keep the same value from being looked
 * up twice in a row, and _carregandoSelecao mutes those lookups and the IBGE recalculation while
 * the form is filled in bulk.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

public sealed partial class ClientesViewModel : ObservableObject
{
    public AppState Estado { get; }
    public ObservableCollection<ClienteItem> Clientes { get; } = new();
    /// <summary>
    /// Default view over Clientes; the constructor gives it the search filter, and OnBuscaChanged
    /// re-runs that filter.
    /// </summary>
    public ICollectionView ClientesView { get; }

    /// <summary>
    /// Setting a non-null item copies its tomador into the form fields through
    /// OnSelecionadoChanged; null marks the form as a new client.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TituloFormulario), nameof(Editando))] private ClienteItem? _selecionado;
    [ObservableProperty] private string _busca = string.Empty;

    [ObservableProperty] private string _documento = string.Empty;
    [ObservableProperty] private string _nome = string.Empty;
    [ObservableProperty] private string _inscricaoMunicipal = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _telefone = string.Empty;
    [ObservableProperty] private string _whatsApp = string.Empty;
    [ObservableProperty] private string _cep = string.Empty;
    [ObservableProperty] private string _logradouro = string.Empty;
    [ObservableProperty] private string _numero = string.Empty;
    [ObservableProperty] private string _complemento = string.Empty;
    [ObservableProperty] private string _bairro = string.Empty;
    /// <summary>
    /// Municipio, CodigoIbge and Uf all feed TextoIbge, and changes to Municipio or Uf also
    /// recompute CodigoIbge by name.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoIbge))] private string _municipio = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoIbge))] private string _codigoIbge = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoIbge))] private string _uf = string.Empty;
    [ObservableProperty] private bool _buscando;
    [ObservableProperty] private string _statusConsulta = string.Empty;

    /// <summary>
    /// Plain computed count with no change notification of its own, so CarregarAsync raises it by
    /// hand after refilling the list.
    /// </summary>
    public int Total => Clientes.Count;
    public bool Editando => Selecionado is not null;
    public string TituloFormulario => Selecionado is null ? "Novo cliente" : Selecionado.Nome;
    /// <summary>
    /// Has three outcomes: a 7-character code shows the code; no code with a blank town shows
    /// nothing; no code with a town typed shows the not-found hint.
    /// </summary>
    public string TextoIbge => CodigoIbge.Length == 7 ? $"Código IBGE {CodigoIbge}"
        : string.IsNullOrWhiteSpace(Municipio) ? string.Empty : "Município não encontrado na tabela do IBGE: confira o nome e a UF";

    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly EmissorNFSe.DesktopUI.Servicos.Dialogos _dialogos;
    private readonly IHttpClientFactory _http;

    /// <summary>
    /// Last CNPJ and CEP digits looked up, or loaded with a selection; a typed value equal to these
    /// starts no new lookup.
    /// </summary>
    private string? _ultimoCnpjConsultado;
    private string? _ultimoCepConsultado;
    /// <summary>
    /// True while fields are filled in bulk, so their change handlers neither query BrasilAPI nor
    /// overwrite CodigoIbge.
    /// </summary>
    private bool _carregandoSelecao;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public ClientesViewModel(
        EmissorNFSe.DesktopUI.Servicos.AppState estado,
        IDbContextFactory<EmissorDbContext> fabrica,
        EmissorNFSe.DesktopUI.Servicos.Dialogos dialogos,
        IHttpClientFactory http)
    {
        _fabrica = fabrica;
        _dialogos = dialogos;
        _http = http;
        Estado = estado;

        ClientesView = CollectionViewSource.GetDefaultView(Clientes);
        // An item passes when the search is blank, or its Busca holds the trimmed, upper-cased
        // search as an ordinal substring, or the search has 3 or more digits found in its
        // document. For example, "12.3" yields digits "123", which can match a stored CNPJ.
        ClientesView.Filter = o => o is ClienteItem c
            && (string.IsNullOrWhiteSpace(Busca)
                || c.Busca.Contains(Busca.Trim().ToUpperInvariant(), StringComparison.Ordinal)
                || (SoDigitos(Busca) is { Length: > 2 } dig && (c.Tomador.Documento ?? "").Contains(dig, StringComparison.Ordinal)));
    }

    // ---------------------------------------------------------------- carga

    public async Task CarregarAsync()
    {
        // The selected id is kept before the list is cleared so the same client can be selected
        // again after the reload.
        var idAtual = Selecionado?.Tomador.Id;
        Clientes.Clear();

        // With no current company the list simply stays empty.
        if (Estado.EmpresaAtual is { } empresa)
        {
            await using var db = await _fabrica.CreateDbContextAsync();
            var lista = await db.Tomadores.AsNoTracking()
                .Where(t => t.EmpresaId == empresa.Id)
                .OrderBy(t => t.Nome)
                .ToListAsync();
            foreach (var tomador in lista) Clientes.Add(new ClienteItem(tomador));
        }

        OnPropertyChanged(nameof(Total));

        // If the client is no longer in the list this sets null, and the form keeps its values
        // because OnSelecionadoChanged ignores null.
        if (idAtual is { } id) Selecionado = Clientes.FirstOrDefault(c => c.Tomador.Id == id);
    }

    private void AtualizarIbge()
    {
        // A bulk fill loads the stored code along with the town, so recomputing it here would
        // replace that code.
        if (_carregandoSelecao) return;
        // An unknown town and UF pair leaves an empty code, which TextoIbge turns into the
        // not-found hint.
        CodigoIbge = MunicipiosIbge.Codigo(Municipio, Uf) ?? string.Empty;
    }

    // -------------------------------------------------------------- ações

    [RelayCommand]
    private void Novo()
    {
        // Clearing the selection first makes Editando false and the title "Novo cliente" before
        // the fields are emptied.
        Selecionado = null;
        // The flag keeps the clears of Documento, Cep, Municipio and Uf from starting lookups or
        // an IBGE recalculation.
        _carregandoSelecao = true;
        Documento = Nome = InscricaoMunicipal = Email = Telefone = WhatsApp = string.Empty;
        Cep = Logradouro = Numero = Complemento = Bairro = Municipio = CodigoIbge = Uf = string.Empty;
        _carregandoSelecao = false;
        // Forgetting the last lookups lets the next typed CNPJ or CEP be queried even if it equals
        // the previous client's.
        _ultimoCnpjConsultado = _ultimoCepConsultado = null;
        StatusConsulta = "Digite o CNPJ: nome e endereço são preenchidos automaticamente pela Receita Federal.";
    }

    [RelayCommand]
    private async Task BuscarCnpjAsync()
    {
        // Only a parsed CNPJ is looked up, and a CPF gets the same warning as bad input.
        if (!DocumentoFederal.TryParse(Documento, out var doc) || !doc.IsCnpj)
        {
            _dialogos.Aviso("CNPJ inválido", "Digite um CNPJ válido para buscar os dados.");
            return;
        }
        if (!doc.Valor.All(char.IsAsciiDigit))
        {
            _dialogos.Aviso("CNPJ alfanumérico", "A consulta automática ainda não cobre CNPJ alfanumérico; preencha os dados manualmente.");
            return;
        }
        // Unlike a typed change, this queries even a CNPJ already looked up, and reports failure
        // in a dialog.
        await ConsultarCnpjAsync(doc.Valor, true);
    }

    [RelayCommand]
    private async Task BuscarCepAsync()
    {
        var cep = SoDigitos(Cep);
        if (cep.Length != 8)
        {
            _dialogos.Aviso("CEP inválido", "Digite o CEP com 8 dígitos.");
            return;
        }
        // A lookup asked for by the button replaces every address field, not only the blank ones.
        await ConsultarCepAsync(cep, true, true);
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;

        // A blank document is allowed and saved as NaoInformado with a null document; a filled one
        // must parse.
        var tipo = TipoIdentificacaoPessoa.NaoInformado;
        string? docNormalizado = null;
        if (!string.IsNullOrWhiteSpace(Documento))
        {
            if (!DocumentoFederal.TryParse(Documento, out var doc))
            {
                _dialogos.Aviso("CPF/CNPJ inválido", "Confira os dígitos do documento do cliente.");
                return;
            }
            tipo = doc.IsCnpj ? TipoIdentificacaoPessoa.Cnpj : TipoIdentificacaoPessoa.Cpf;
            docNormalizado = doc.Valor;
        }

        if (string.IsNullOrWhiteSpace(Nome))
        {
            _dialogos.Aviso("Nome obrigatório", "Informe o nome ou a razão social do cliente.");
            return;
        }

        // Complemento and Uf alone do not count as an address, so a form with only those saves no
        // Endereco.
        var temEndereco = new[] { Cep, Logradouro, Numero, Bairro, Municipio }.Any(x => !string.IsNullOrWhiteSpace(x));
        // The confirmation appears only when some address was entered but the street is blank or
        // the IBGE code is not 7 characters; declining aborts the save.
        if (temEndereco && (string.IsNullOrWhiteSpace(Logradouro) || CodigoIbge.Length != 7)
            && !await _dialogos.ConfirmarAsync("Endereço incompleto",
                "Sem rua e município válido (com código IBGE), o endereço do cliente não sai na nota.\n\nSalvar mesmo assim?", "Salvar"))
            return;

        await using var db = await _fabrica.CreateDbContextAsync();
        // The edited row is looked up by the selected item's id, so renaming or changing the
        // document updates it in place.
        var tomador = Selecionado is null
            ? null
            : await db.Tomadores.FirstOrDefaultAsync(x => x.Id == Selecionado!.Tomador.Id);
        // For a new form, a client of the same company with the same normalized document is reused
        // instead of adding a duplicate.
        if (tomador is null && docNormalizado is not null)
            tomador = await db.Tomadores.FirstOrDefaultAsync(x => x.EmpresaId == empresa.Id && x.Documento == docNormalizado);
        if (tomador is null)
        {
            tomador = new Tomador { EmpresaId = empresa.Id };
            db.Tomadores.Add(tomador);
        }

        tomador.TipoIdentificacao = tipo;
        // The stored document is DocumentoFederal's normalized value, the same form that the
        // duplicate search and the lookups compare.
        tomador.Documento = docNormalizado;
        tomador.Nome = Nome.Trim();
        tomador.InscricaoMunicipal = Vazio(InscricaoMunicipal);
        tomador.Email = Vazio(Email);
        tomador.Telefone = Vazio(Telefone);
        tomador.WhatsApp = Vazio(WhatsApp);
        // A blank number is saved as "S/N"; the CEP keeps only digits and the UF is upper-cased.
        tomador.Endereco = temEndereco
            ? new Endereco
            {
                Cep = SoDigitos(Cep),
                Logradouro = Logradouro.Trim(),
                Numero = string.IsNullOrWhiteSpace(Numero) ? "S/N" : Numero.Trim(),
                Complemento = Vazio(Complemento),
                Bairro = Bairro.Trim(),
                NomeMunicipio = Municipio.Trim(),
                CodigoMunicipioIbge = CodigoIbge.Trim(),
                Uf = Uf.Trim().ToUpperInvariant()
            }
            : null;

        await db.SaveChangesAsync();
        _dialogos.Sucesso("Cliente salvo", tomador.Nome);
        // Selecting the saved row reloads the form from it and hands its id to CarregarAsync,
        // which selects the fresh list item.
        Selecionado = new ClienteItem(tomador);
        await CarregarAsync();
    }

    // -------------------------------------------------------------- auxiliares

    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Keeps only ASCII digits and turns null into empty; for example "12.345-678" becomes
    /// "12345678".
    /// </summary>
    private static string SoDigitos(string? s) => new((s ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    private static string FormatarCep(string? cep)
    {
        var d = SoDigitos(cep);
        // Eight digits such as "01310100" become "01310-100"; anything else comes back as given,
        // with null becoming empty.
        return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : cep ?? string.Empty;
    }

    private static string FormatarTelefone(string tel)
    {
        var d = SoDigitos(tel);
        // Ten digits such as "1133334444" give "(11) 3333-4444", eleven such as "11987654321" give
        // "(11) 98765-4321"; other lengths return the trimmed input.
        return d.Length switch
        {
            10 => $"({d[..2]}) {d.Substring(2, 4)}-{d[6..]}",
            11 => $"({d[..2]}) {d.Substring(2, 5)}-{d[7..]}",
            _ => tel.Trim()
        };
    }

    // -------------------------------------------------------------- mudanças dos campos

    partial void OnSelecionadoChanged(ClienteItem? value)
    {
        // A null selection leaves the fields as they are; Novo is what empties them.
        if (value is null) return;
        var tomador = value.Tomador;
        _carregandoSelecao = true;
        try
        {
            // A document that parses is shown formatted; one that does not is shown as stored.
            Documento = DocumentoFederal.TryParse(tomador.Documento, out var doc) ? doc.Formatado() : tomador.Documento ?? string.Empty;
            Nome = tomador.Nome;
            InscricaoMunicipal = tomador.InscricaoMunicipal ?? string.Empty;
            Email = tomador.Email ?? string.Empty;
            Telefone = tomador.Telefone ?? string.Empty;
            WhatsApp = tomador.WhatsApp ?? string.Empty;
            Cep = FormatarCep(tomador.Endereco?.Cep);
            Logradouro = tomador.Endereco?.Logradouro ?? string.Empty;
            Numero = tomador.Endereco?.Numero ?? string.Empty;
            Complemento = tomador.Endereco?.Complemento ?? string.Empty;
            Bairro = tomador.Endereco?.Bairro ?? string.Empty;
            Municipio = tomador.Endereco?.NomeMunicipio ?? string.Empty;
            CodigoIbge = tomador.Endereco?.CodigoMunicipioIbge ?? string.Empty;
            Uf = tomador.Endereco?.Uf ?? string.Empty;
            // Recording the loaded values means later retyping the same CNPJ or CEP does not query
            // again.
            _ultimoCnpjConsultado = tomador.Documento;
            _ultimoCepConsultado = tomador.Endereco?.Cep;
            // The hint is shown only for a 14-character document, the CNPJ length, whose item is
            // marked as having an incomplete address.
            StatusConsulta = value.EnderecoIncompleto && tomador.Documento?.Length == 14
                ? "Endereço incompleto: clique em \"Consultar CNPJ\" para completar pela Receita."
                : string.Empty;
        }
        finally
        {
            // Cleared in finally so an exception while copying fields cannot leave every lookup
            // muted.
            _carregandoSelecao = false;
        }
    }

    partial void OnBuscaChanged(string value) => ClientesView.Refresh();

    partial void OnDocumentoChanged(string value)
    {
        if (_carregandoSelecao) return;
        // Only a numeric CNPJ that differs from the last one looked up starts a lookup; the task
        // is not awaited and reports problems only in StatusConsulta.
        if (DocumentoFederal.TryParse(value, out var doc) && doc.IsCnpj
            && doc.Valor.All(char.IsAsciiDigit) && doc.Valor != _ultimoCnpjConsultado)
            _ = ConsultarCnpjAsync(doc.Valor, false);
    }

    partial void OnCepChanged(string value)
    {
        if (_carregandoSelecao) return;
        var cep = SoDigitos(value);
        // Fires on the eighth digit, and never again for the CEP just looked up or filled in by a
        // CNPJ lookup.
        if (cep.Length == 8 && cep != _ultimoCepConsultado)
            _ = ConsultarCepAsync(cep, false, false);
    }

    partial void OnMunicipioChanged(string value) => AtualizarIbge();

    partial void OnUfChanged(string value) => AtualizarIbge();

    // --------------------------------------------------- consultas (BrasilAPI)

    private const string BrasilApi = "https://brasilapi.com.br/api/";

    /// <summary>
    /// Fills name, contacts and address from the Receita registry. Only a lookup the user asked for
    /// (manual) reports a failure in a dialog; a typed one just leaves a line in StatusConsulta.
    /// </summary>
    private async Task ConsultarCnpjAsync(string cnpj, bool manual)
    {
        // Recorded before the request so keystrokes that keep the same CNPJ while it runs start no
        // second lookup.
        _ultimoCnpjConsultado = cnpj;
        Buscando = true;
        StatusConsulta = "Consultando o CNPJ na Receita Federal…";
        try
        {
            var r = await _http.CreateClient("brasilapi").GetFromJsonAsync<CnpjBrasilApi>(BrasilApi + "cnpj/v1/" + cnpj)
                ?? throw new HttpRequestException("Resposta vazia.");
            // The CEP filled below is the one just found, so it starts no CEP lookup of its own.
            _ultimoCepConsultado = SoDigitos(r.Cep);
            // A missing company name keeps the name already typed, and e-mail and phone are
            // replaced only when the registry has them.
            Nome = r.RazaoSocial ?? Nome;
            if (!string.IsNullOrWhiteSpace(r.Email)) Email = r.Email.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(r.Telefone)) Telefone = FormatarTelefone(r.Telefone);
            Cep = FormatarCep(r.Cep);
            // The street type and name are joined and trimmed, so a missing part leaves no stray
            // space.
            Logradouro = $"{r.TipoLogradouro} {r.Logradouro}".Trim();
            Numero = r.Numero ?? string.Empty;
            Complemento = r.Complemento ?? string.Empty;
            Bairro = r.Bairro ?? string.Empty;
            // Municipio and Uf set here recompute CodigoIbge by name, which is why the registry's
            // code is applied only after them.
            Municipio = r.Municipio ?? string.Empty;
            Uf = r.Uf ?? string.Empty;
            // The registry's own IBGE code wins over the one looked up by name.
            if (r.CodigoMunicipioIbge is { } ibge and >= 1_000_000 and <= 9_999_999)
                CodigoIbge = ibge.ToString(CultureInfo.InvariantCulture);
            // Any non-empty status other than ATIVA, compared without case, is shown as a warning
            // instead of the success text.
            StatusConsulta = r.Situacao is { Length: > 0 } sit && !sit.Equals("ATIVA", StringComparison.OrdinalIgnoreCase)
                ? $"Atenção: situação na Receita Federal: {sit}." : "Dados preenchidos pela Receita Federal.";
        }
        catch (Exception ex)
        {
            // A failed lookup may be repeated for the same CNPJ.
            _ultimoCnpjConsultado = null;
            StatusConsulta = "CNPJ não consultado: preencha os dados manualmente.";
            if (manual) _dialogos.Aviso("Consulta do CNPJ indisponível", ex.Message);
        }
        finally
        {
            Buscando = false;
        }
    }

    /// <summary>
    /// Fills the street, district, town and UF of a CEP. Unless substituir is set, only blank
    /// fields are filled, so a typed CEP does not overwrite an address already on the form.
    /// </summary>
    private async Task ConsultarCepAsync(string cep, bool manual, bool substituir)
    {
        // Set first so typing during the request starts no second lookup of this CEP.
        _ultimoCepConsultado = cep;
        Buscando = true;
        StatusConsulta = "Consultando o CEP…";
        try
        {
            var r = await _http.CreateClient("brasilapi").GetFromJsonAsync<CepBrasilApi>(BrasilApi + "cep/v1/" + cep)
                ?? throw new HttpRequestException("Resposta vazia.");
            // The CEP response carries no number or complement, so those fields are never touched
            // here.
            if (substituir || string.IsNullOrWhiteSpace(Logradouro)) Logradouro = r.Rua ?? string.Empty;
            if (substituir || string.IsNullOrWhiteSpace(Bairro)) Bairro = r.Bairro ?? string.Empty;
            // A changed Municipio or Uf recomputes CodigoIbge by name, since the CEP response has
            // no IBGE code.
            if (substituir || string.IsNullOrWhiteSpace(Municipio)) Municipio = r.Cidade ?? string.Empty;
            if (substituir || string.IsNullOrWhiteSpace(Uf)) Uf = r.Uf ?? string.Empty;
            StatusConsulta = "Endereço preenchido pelo CEP.";
        }
        catch (Exception ex)
        {
            // Cleared so the same CEP can be looked up again after a failure.
            _ultimoCepConsultado = null;
            StatusConsulta = "CEP não consultado: preencha o endereço manualmente.";
            if (manual) _dialogos.Aviso("Consulta do CEP indisponível", ex.Message);
        }
        finally
        {
            Buscando = false;
        }
    }

    // --------------------------------------------------- respostas das consultas

    private sealed record CnpjBrasilApi(
        [property: JsonPropertyName("razao_social")] string? RazaoSocial,
        [property: JsonPropertyName("descricao_situacao_cadastral")] string? Situacao,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("ddd_telefone_1")] string? Telefone,
        [property: JsonPropertyName("cep")] string? Cep,
        [property: JsonPropertyName("descricao_tipo_de_logradouro")] string? TipoLogradouro,
        [property: JsonPropertyName("logradouro")] string? Logradouro,
        [property: JsonPropertyName("numero")] string? Numero,
        [property: JsonPropertyName("complemento")] string? Complemento,
        [property: JsonPropertyName("bairro")] string? Bairro,
        [property: JsonPropertyName("municipio")] string? Municipio,
        [property: JsonPropertyName("uf")] string? Uf,
        [property: JsonPropertyName("codigo_municipio_ibge")] int? CodigoMunicipioIbge);

    /// <summary>
    /// Only the street, district, city and state fields of the CEP response are read; any others in
    /// the JSON are ignored.
    /// </summary>
    private sealed record CepBrasilApi(
        [property: JsonPropertyName("street")] string? Rua,
        [property: JsonPropertyName("neighborhood")] string? Bairro,
        [property: JsonPropertyName("city")] string? Cidade,
        [property: JsonPropertyName("state")] string? Uf);
}

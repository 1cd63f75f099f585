/*
 * Code-behind for a Blazor component that edits a company's simple catalogs and contacts, and runs
 * a setup assistant that proposes starter products by business type. OnInitializedAsync picks the
 * section and API client, Cargar fills the list for the current tipo, and the edit forms bind to
 * the simple or contacto working copies, which the Guardar methods send and then reload. The
 * assistant goes from a template, optionally rewritten through AI chat, to formula review and
 * authorization, and then AplicarAsistente creates categories and products. Every async action
 * runs inside Ejecutar or EjecutarChat, which set a busy flag and turn exceptions into the error
 * text.
 */
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelneVik.Shared.Components;

public partial class CatalogosEmpresa : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PosApiClient Api { get; set; } = default!;
    /// <summary>
    /// When set, every call goes through a client scoped with ParaCatalogosEmpresa; otherwise the
    /// injected Api is used as is.
    /// </summary>
    [Parameter] public Guid? EmpresaId { get; set; }
    [Parameter] public bool AsistenteInicial { get; set; }
    [Parameter] public bool SoloAsistente { get; set; }
    [Parameter] public bool MostrarAsistente { get; set; } = true;
    /// <summary>
    /// Honored only when it is one of the keys in opciones; any other value opens "inicio".
    /// </summary>
    [Parameter] public string? Seccion { get; set; }
    /// <summary>
    /// Keys double as the valid values of tipo, and the values are their display titles.
    /// </summary>
    private readonly Dictionary<string,string> opciones=new(){["productos"]="Productos",["promociones"]="Promociones",["categorias"]="Categorías",["marcas"]="Marcas",["unidades"]="Unidades",["conversiones"]="Conversiones",["clientes"]="Clientes",["proveedores"]="Proveedores",["canales"]="Canales de pedido"};
    /// <summary>
    /// Current section. "inicio", "productos" and "conversiones" load no list in Cargar.
    /// </summary>
    private string tipo="inicio";
    /// <summary>
    /// cliente is assigned in OnInitializedAsync before the first load, so no method may use it
    /// earlier.
    /// </summary>
    private PosApiClient cliente=null!; private bool busy; private string? error; private string? aviso;
    private List<CatalogoDetalle> simples=[]; private List<ContactoCompleto> contactos=[]; private SimpleCatalogoUpsert? simple; private ContactoCompleto? contacto;
    private bool asistenteAbierto; private int pasoAsistente; private string? giroSeleccionado; private string contextoAsistente=""; private string chatEntrada=""; private bool chatBusy; private bool asistenteAplicado;
    private List<MensajeChat> chatMensajes=[];
    private List<GiroPlantilla> giros=[new("pizzeria","Pizzería","Pizzas, masas, salsas e ingredientes","🍕"),new("restaurante","Restaurante","Entradas, platos fuertes y bebidas","🍽️"),new("taqueria","Taquería","Tacos, guarniciones y bebidas","🌮"),new("cafeteria","Cafetería","Café, panadería y repostería","☕"),new("panaderia","Panadería","Pan dulce, salado y productos de horno","🥐"),new("abarrotes","Tienda / abarrotes","Productos de venta rápida y básicos","🛒")];
    private List<PropuestaProducto> propuesta=[];
    private ElementReference imagenInput;
    /// <summary>
    /// Display paths by category id, filled only while tipo is "categorias" and cleared for other
    /// sections.
    /// </summary>
    private Dictionary<Guid,string> rutasCategoria=[];
    private readonly (string Nombre, string Valor)[] coloresCategoria=[("Verde","#168577"),("Azul","#2563EB"),("Morado","#7C3AED"),("Rosa","#DB2777"),("Rojo","#DC2626"),("Naranja","#EA580C"),("Amarillo","#CA8A04"),("Gris","#475569")];
    private string buscarImagen = string.Empty;

    private Task AbrirInicio()=>Cambiar("inicio");
    private Task AbrirProductos()=>Cambiar("productos");
    private Task AbrirUnidades()=>Cambiar("unidades");
    private Task AbrirConversiones()=>Cambiar("conversiones");

    /// <summary>
    /// Sections without help text yield an empty string.
    /// </summary>
    private string Ayuda => tipo switch
    {
        "unidades" => "Define cómo se mide el inventario. Usa símbolos claros: PZA, G, KG, ML o L. Las equivalencias se configuran en Conversiones.",
        "categorias" => "Agrupa productos para encontrarlos fácilmente: bebidas, alimentos, materias primas…",
        "marcas" => "Identifica la marca comercial. Es opcional al crear un producto.",
        "proveedores" => "Registra a quién compras mercancía. Luego asígnalo en la configuración de compra del producto.",
        "clientes" => "Registra los clientes que necesitas identificar en tus operaciones.",
        "canales" => "Define de dónde llegan tus pedidos para llevar: mostrador, Didi, Rappi, Uber Eats u otras plataformas.",
        _ => ""
    };

    /// <summary>
    /// True when every included product that has ingredients is authorized, and also when none has
    /// ingredients. Example: two included formulas with only one authorized gives false.
    /// </summary>
    private bool PuedeAplicarAsistente=>propuesta.Where(p=>p.Incluir&&p.Formula.Count>0).All(p=>p.FormulaAutorizada);
    private int PendientesFormula=>propuesta.Count(p=>p.Incluir&&p.Formula.Count>0&&!p.FormulaAutorizada);
    /// <summary>
    /// Counts reviewed but not yet authorized formulas, because AutorizarFormula sets both flags
    /// and so PendientesFormula always includes these.
    /// </summary>
    private int RevisadasFormula=>propuesta.Count(p=>p.Incluir&&p.Formula.Count>0&&p.FormulaRevisada&&!p.FormulaAutorizada);
    private int AutorizadasFormula=>propuesta.Count(p=>p.Incluir&&p.Formula.Count>0&&p.FormulaAutorizada);
    /// <summary>
    /// Any step other than 1 or 2 shows the confirmation title.
    /// </summary>
    private string PasoAsistenteTitulo=>pasoAsistente switch{1=>"¿Qué tipo de negocio tienes?",2=>"Elige tu propuesta inicial",_=>"Confirma antes de aplicar"};
    private string GiroSeleccionadoNombre=>giros.FirstOrDefault(x=>x.Clave==giroSeleccionado)?.Nombre??"Tu negocio";

    /// <summary>
    /// Resets all assistant state to step 1 with no business type, proposal, context or chat.
    /// </summary>
    private void IniciarAsistente()
    {
        asistenteAbierto=true; asistenteAplicado=false; pasoAsistente=1; giroSeleccionado=null;
        propuesta.Clear(); contextoAsistente=""; chatEntrada=""; chatMensajes.Clear();
    }
    /// <summary>
    /// Leaves giroSeleccionado and contextoAsistente as they are; IniciarAsistente clears them on
    /// the next start.
    /// </summary>
    private void CerrarAsistente(){asistenteAbierto=false;asistenteAplicado=false;propuesta.Clear();chatMensajes.Clear();}
    /// <summary>
    /// Replaces the proposal with the built-in template and restarts the chat with a single
    /// greeting, while contextoAsistente is kept.
    /// </summary>
    private void SeleccionarGiro(string clave)
    {
        giroSeleccionado=clave;
        propuesta=PlantillaPara(clave);
        chatMensajes=[new("assistant",$"Perfecto, partimos de una propuesta para {GiroSeleccionadoNombre}. ¿Qué estilo o especialidad quieres manejar?")];
    }
    private async Task GenerarPropuestaConIa()=>await Ejecutar(async()=>
    {
        if (giroSeleccionado is null) return;
        var sugerida = await cliente.GenerarPropuestaConfiguracion(giroSeleccionado, contextoAsistente);
        // Throwing lets Ejecutar show the message while the current proposal stays untouched.
        if (sugerida.Count == 0) throw new InvalidOperationException("La IA no devolvió una propuesta. Conservamos la propuesta base.");
        // The rebuilt products start with Incluir true and both review flags false, so earlier
        // approvals are dropped.
        propuesta = sugerida.Select(x => new PropuestaProducto { Categoria = x.Categoria, Nombre = x.Nombre, PrecioFinal = x.PrecioFinal, TieneFormula = x.TieneFormula, Tipo = x.Tipo, Formula = x.Formula.Select(i => new PropuestaIngrediente { Ingrediente = i.Ingrediente, Cantidad = i.Cantidad, Unidad = i.Unidad }).ToList() }).ToList();
        aviso = "Propuesta generada con IA. Revísala antes de aplicar.";
    });
    private async Task EnviarChat()
    {
        // Blank or whitespace input sends nothing.
        var texto = chatEntrada.Trim();
        if (string.IsNullOrWhiteSpace(texto)) return;
        await EnviarChat(texto);
    }
    private async Task EnviarChat(string texto)=>await EjecutarChat(async()=>
    {
        if (giroSeleccionado is null) return;
        // The user message is added before the request so it stays visible even if the call fails.
        chatMensajes.Add(new("user", texto));
        chatEntrada = "";
        var respuesta = await cliente.ChatConfiguracion(giroSeleccionado, texto, contextoAsistente);
        // The context returned by the server replaces the local one and feeds the proposal request
        // that follows.
        contextoAsistente = respuesta.Contexto;
        chatMensajes.Add(new("assistant", respuesta.Respuesta));
        var sugerida = await cliente.GenerarPropuestaConfiguracion(giroSeleccionado, contextoAsistente);
        // An empty suggestion keeps the previous proposal, yet the notice below is still set.
        if (sugerida.Count > 0)
            propuesta = sugerida.Select(x => new PropuestaProducto { Categoria = x.Categoria, Nombre = x.Nombre, PrecioFinal = x.PrecioFinal, TieneFormula = x.TieneFormula, Tipo = x.Tipo, Formula = x.Formula.Select(i => new PropuestaIngrediente { Ingrediente = i.Ingrediente, Cantidad = i.Cantidad, Unidad = i.Unidad }).ToList() }).ToList();
        aviso = "La propuesta se actualizó para revisión. Todavía no se ha guardado nada.";
    });
    /// <summary>
    /// Uses its own chatBusy flag, separate from busy, and on failure also adds a fallback
    /// assistant message to the chat.
    /// </summary>
    private async Task EjecutarChat(Func<Task> action)
    {
        chatBusy=true;error=null;
        try{await action();}
        catch(Exception ex){error=ex.Message;chatMensajes.Add(new("assistant","No pude actualizar la propuesta en este momento. Puedes continuar con la plantilla base."));}
        finally{chatBusy=false;}
    }
    private void ManejarTeclaChat(KeyboardEventArgs e)
    {
        // Shift+Enter is not handled here. chatBusy is set synchronously inside EjecutarChat
        // before its first await, so repeated Enter presses during a request are ignored.
        if (e.Key == "Enter" && !e.ShiftKey && !chatBusy && !string.IsNullOrWhiteSpace(chatEntrada)) _ = EnviarChat();
    }
    /// <summary>
    /// "abarrotes" and any unknown key fall to the default list. Only the pizzeria template fills
    /// Formula; the others set TieneFormula with no ingredients, so they never need authorization.
    /// </summary>
    private List<PropuestaProducto> PlantillaPara(string clave) => clave switch
    {
        "pizzeria" =>
        [
            P("Pizzas","Pizza de Pepperoni",150,true,"Venta",("Masa para pizza",1,"RECETA"),("Salsa de tomate",120,"G"),("Queso mozzarella",180,"G"),("Pepperoni",80,"G")),
            P("Pizzas","Pizza Margarita",140,true,"Venta",("Masa para pizza",1,"RECETA"),("Salsa de tomate",120,"G"),("Queso mozzarella",180,"G")),
            P("Masas","Masa para pizza",0,true,"Interno",("Harina de trigo",1000,"G"),("Agua",550,"ML"),("Levadura",10,"G"),("Sal",20,"G"),("Aceite",30,"ML")),
            P("Salsas","Salsa de tomate",0,true,"Interno",("Tomate triturado",1000,"G"),("Ajo",10,"G"),("Sal",10,"G")),
            P("Ingredientes","Queso mozzarella",0,false,"Ingrediente"),
            P("Ingredientes","Pepperoni",0,false,"Ingrediente"),
            P("Bebidas","Refresco",35,false)
        ],
        "restaurante" =>
        [
            P("Entradas","Ensalada de la casa",85,true),
            P("Platos fuertes","Pasta Alfredo",160,true),
            P("Platos fuertes","Hamburguesa clásica",145,true),
            P("Guarniciones","Papas fritas",55,true),
            P("Bebidas","Refresco",35,false),
            P("Postres","Pastel del día",65,false)
        ],
        "taqueria" =>
        [
            P("Tacos","Taco de pastor",22,true),
            P("Tacos","Taco de res",28,true),
            P("Tacos","Taco de pollo",22,true),
            P("Guarniciones","Guacamole",45,true),
            P("Bebidas","Refresco",35,false)
        ],
        "cafeteria" =>
        [
            P("Café","Café americano",40,true),
            P("Café","Capuchino",55,true),
            P("Panadería","Croissant",42,false),
            P("Postres","Rebanada de pastel",65,false)
        ],
        "panaderia" =>
        [
            P("Pan dulce","Concha",18,false),
            P("Pan dulce","Cuernito",25,false),
            P("Pan salado","Baguette",45,true),
            P("Pastelería","Pastel del día",65,true)
        ],
        _ =>
        [
            P("Abarrotes","Agua embotellada",18,false),
            P("Abarrotes","Refresco",35,false),
            P("Botanas","Papas",25,false),
            P("Despensa","Azúcar",35,false)
        ]
    };
    /// <summary>
    /// Each ingredient tuple becomes a PropuestaIngrediente. Unit "RECETA" names another proposal
    /// product, which FormulaValida then requires to be authorized.
    /// </summary>
    private static PropuestaProducto P(string categoria, string nombre, decimal precio, bool formula, string tipo = "Venta", params (string Ingrediente, decimal Cantidad, string Unidad)[] ingredientes) =>
        new() { Categoria = categoria, Nombre = nombre, PrecioFinal = precio, TieneFormula = formula, Tipo = tipo, Formula = ingredientes.Select(i => new PropuestaIngrediente { Ingrediente = i.Ingrediente, Cantidad = i.Cantidad, Unidad = i.Unidad }).ToList() };
    private async Task AplicarAsistente()=>await Ejecutar(async()=>
    {
        if (giroSeleccionado is null) return;
        var categorias = await cliente.GetCatalogoDetalle("categorias");
        // Maps each category name, ignoring case, to its id for use when creating products.
        var creadas = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var categoria in propuesta.Where(p => p.Incluir).Select(p => p.Categoria).Distinct())
        {
            var existente = categorias.FirstOrDefault(c => string.Equals(c.Nombre, categoria, StringComparison.OrdinalIgnoreCase));
            if (existente is not null)
            {
                creadas[categoria] = existente.Id;
            }
            else
            {
                await cliente.GuardarCatalogo("categorias", new SimpleCatalogoUpsert { Nombre = categoria, Activo = true });
                // The id of the new category is found by reading the list again and matching the
                // name. First throws if it is absent, and Ejecutar then reports the error.
                var actualizadas = await cliente.GetCatalogoDetalle("categorias");
                creadas[categoria] = actualizadas.First(c => string.Equals(c.Nombre, categoria, StringComparison.OrdinalIgnoreCase)).Id;
            }
        }
        var productos = await cliente.GetProductos(null, 1, 500);
        var omitidos = 0;
        var creados = 0;
        foreach (var item in propuesta.Where(p => p.Incluir))
        {
            // Products whose name already exists, ignoring case, are counted as omitted and not
            // updated.
            if (productos.Items.Any(x => string.Equals(x.Nombre, item.Nombre, StringComparison.OrdinalIgnoreCase)))
            {
                omitidos++;
            }
            else
            {
                // PrecioFinal includes 16% VAT, so the net price is stored: 150 gives 150 / 1.16 ≈
                // 129.31. Zero-priced internal items are neither sold to the public nor POS
                // favorites. CodigoInterno is "GUIA-" plus the first 8 uppercase hex digits of a
                // new Guid.
                await cliente.CrearProducto(new ProductoUpsert { Nombre = item.Nombre, CodigoInterno = "GUIA-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), CategoriaId = creadas[item.Categoria], Precio = item.PrecioFinal / 1.16m, TasaIva = 0.16m, Costo = 0, Activo = true, VentaAlPublico = item.PrecioFinal > 0, FavoritoPos = item.PrecioFinal > 0 });
                creados++;
            }
        }
        asistenteAplicado = true;
        aviso = $"Configuración aplicada: {creados} productos creados y {omitidos} existentes omitidos. Las fórmulas quedan listas para revisar en Fórmulas y recetas.";
        // Reloads the list of the current section.
        await Cargar();
    });
    /// <summary>
    /// New ingredients start as 1 PZA with an empty name, which FormulaValida rejects until a name
    /// is filled in.
    /// </summary>
    private void AgregarIngrediente(PropuestaProducto producto)=>producto.Formula.Add(new());
    /// <summary>
    /// Marking as reviewed also withdraws authorization, so a formula changed after approval has to
    /// be approved again.
    /// </summary>
    private void RevisarFormula(PropuestaProducto producto){producto.FormulaRevisada=true;producto.FormulaAutorizada=false;}
    private void AutorizarFormula(PropuestaProducto producto)
    {
        // An invalid formula is ignored without any message.
        if (!FormulaValida(producto)) return;
        producto.FormulaRevisada=true;
        producto.FormulaAutorizada=true;
    }
    private void RevisarPropuesta()
    {
        pasoAsistente=3;
        aviso=PendientesFormula>0?$"Hay {PendientesFormula} fórmula(s) pendiente(s) de revisión y aprobación.":"Todas las fórmulas seleccionadas están aprobadas.";
    }
    private void VolverAFormula(PropuestaProducto producto)
    {
        pasoAsistente=2;
        aviso=$"Revisa la fórmula de {producto.Nombre} y márcala como revisada antes de aprobarla.";
    }
    /// <summary>
    /// Valid when there is at least one ingredient and each one has a name and a positive quantity.
    /// A RECETA ingredient must also match an already authorized proposal product. Example: Pizza
    /// Margarita uses Masa para pizza as RECETA, so the dough must be authorized first.
    /// </summary>
    private bool FormulaValida(PropuestaProducto producto)
    {
        if (producto.Formula.Count == 0) return false;
        var autorizadas = propuesta.Where(p => p.FormulaAutorizada).Select(p => p.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return producto.Formula.All(i => !string.IsNullOrWhiteSpace(i.Ingrediente) && i.Cantidad > 0 && (!string.Equals(i.Unidad, "RECETA", StringComparison.OrdinalIgnoreCase) || autorizadas.Contains(i.Ingrediente)));
    }
    /// <summary>
    /// Order matters: tipo and cliente must be set before Cargar runs, and the assistant is opened
    /// before the first load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        tipo = Seccion is not null && opciones.ContainsKey(Seccion) ? Seccion : "inicio";
        cliente = EmpresaId.HasValue ? Api.ParaCatalogosEmpresa(EmpresaId.Value) : Api;
        if (AsistenteInicial) IniciarAsistente();
        await Ejecutar(Cargar);
    }
    /// <summary>
    /// Switching sections closes any open form and clears the notice before loading.
    /// </summary>
    private async Task Cambiar(string t){tipo=t;simple=null;contacto=null;aviso=null;await Ejecutar(Cargar);}
    private async Task Cargar()
    {
        if (tipo is "inicio" or "productos" or "conversiones") return;
        // The "canales" section reads from the "canales-pedido" catalog. Category paths are
        // computed only for "categorias".
        if(EsContacto)contactos=await cliente.GetContactos(tipo);else{simples=await cliente.GetCatalogoDetalle(tipo=="canales"?"canales-pedido":tipo);rutasCategoria=tipo=="categorias"?SimpleCatalogo.Rutas(simples):new();}
    }
    /// <summary>
    /// Falls back to the plain name when no path is known.
    /// </summary>
    private string RutaCategoria(CatalogoDetalle c)=>rutasCategoria.GetValueOrDefault(c.Id,c.Nombre);
    private IEnumerable<CatalogoDetalle> PadresDisponibles()
    {
        // When editing an existing record, removes the ids that JerarquiaCategorias.Rama returns
        // for it, so the parent choices leave them out; a new record excludes nothing. Results are
        // sorted by path.
        var excluidos = simple?.Id is {} id ? JerarquiaCategorias.Rama(id, simples.Select(c => (c.Id, c.CategoriaPadreId))) : [];
        return simples.Where(c => !excluidos.Contains(c.Id)).OrderBy(RutaCategoria);
    }
    private void ElegirColorCategoria(string? color)
    {
        if (simple is null) return;
        // Stores the normalized color and flags it so the save sends the color change.
        simple.Color = ColorCategoria.Normalizar(color);
        simple.ActualizarColor = true;
    }
    private void CambiarColorCategoria(ChangeEventArgs e) => ElegirColorCategoria(e.Value?.ToString());
    private bool EsContacto=>tipo is "clientes" or "proveedores";
    /// <summary>
    /// Opens a contact form for clients and suppliers and a simple form otherwise.
    /// </summary>
    private void Nuevo(){ if(EsContacto)contacto=new(); else simple=new(); aviso=null; }
    private void NuevaSubcategoria(CatalogoDetalle c)
    {
        Nuevo();
        // The null-forgiving operator relies on Nuevo having created simple, which holds because
        // categories are not contacts.
        simple!.CategoriaPadreId=c.Id;
    }
    /// <summary>
    /// Edits a copy, so discarding the form leaves the listed item unchanged. The color flag is set
    /// only for categories.
    /// </summary>
    private void EditarSimple(CatalogoDetalle c)=>simple=new(){Id=c.Id,Nombre=c.Nombre,Simbolo=c.Simbolo,Activo=c.Activo,EsDelivery=c.EsDelivery,Color=c.Color,ImagenUrl=c.ImagenUrl,CategoriaPadreId=c.CategoriaPadreId,ActualizarColor=tipo=="categorias"};
    private void ElegirImagenBiblioteca(ImagenCategoriaBiblioteca opcion)
    {
        if (simple is null) return;
        // A library image is stored by its key in ImagenUrl.
        simple.ImagenUrl = opcion.Clave;
        simple.ActualizarImagen = true;
        aviso = "Imagen seleccionada. Pulsa Guardar para aplicar.";
    }
    private async Task ProcesarImagen(ChangeEventArgs _)
    {
        await Ejecutar(async () =>
        {
            if (simple is null) return;
            // A JavaScript function compresses the file chosen in the bound input. An invalid
            // result throws, and Ejecutar shows the message.
            var valor = await JS.InvokeAsync<string?>("priteriaImages.compressProduct", imagenInput);
            if (!ImagenCategoria.EsValida(valor)) throw new InvalidOperationException("No se pudo optimizar la imagen.");
            simple.ImagenUrl = valor;
            simple.ActualizarImagen = true;
            aviso = "Imagen lista. Pulsa Guardar para aplicar.";
        });
    }
    private void QuitarImagen()
    {
        if (simple is null) return;
        // A null URL with the flag set marks an explicit removal to be applied on save.
        simple.ImagenUrl = null;
        simple.ActualizarImagen = true;
    }
    private void EditarContacto(ContactoCompleto c)=>contacto=new(){Id=c.Id,Nombre=c.Nombre,Rfc=c.Rfc,Contacto=c.Contacto,Telefono=c.Telefono,Email=c.Email,Direccion=c.Direccion,LimiteCredito=c.LimiteCredito,Activo=c.Activo,Notas=c.Notas};
    /// <summary>
    /// The category flags are recomputed from tipo just before sending, and channels use their own
    /// endpoint. On success the form closes and the list reloads; on failure it stays open and
    /// shows the error.
    /// </summary>
    private async Task GuardarSimple()=>await Ejecutar(async()=>{if(simple is null)return; simple.ActualizarColor = tipo=="categorias";simple.ActualizarCategoriaPadre=tipo=="categorias";if(tipo=="canales")await cliente.GuardarCanalPedido(simple);else await cliente.GuardarCatalogo(tipo,simple);simple=null;aviso="Registro guardado.";await Cargar();});
    private async Task GuardarContacto()=>await Ejecutar(async()=>{if(contacto is null)return;await cliente.GuardarContacto(tipo,contacto);contacto=null;aviso="Registro guardado.";await Cargar();});
    /// <summary>
    /// Clears the previous error before each action and always resets busy, even when the action
    /// throws.
    /// </summary>
    private async Task Ejecutar(Func<Task> action){busy=true;error=null;try{await action();}catch(Exception ex){error=ex.Message;}finally{busy=false;}}

    private sealed record GiroPlantilla(string Clave, string Nombre, string Descripcion, string Icono);
    /// <summary>
    /// Tipo is "user" or "assistant".
    /// </summary>
    private sealed record MensajeChat(string Tipo, string Texto);
    /// <summary>
    /// Editable proposal row. Incluir defaults to true, and the review flags control whether
    /// AplicarAsistente is allowed.
    /// </summary>
    private sealed class PropuestaProducto
    {
        public decimal PrecioFinal { get; set; }
        public bool TieneFormula { get; set; }
        public bool FormulaRevisada { get; set; }
        public bool FormulaAutorizada { get; set; }
        public string Categoria { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "Venta";
        public bool Incluir { get; set; } = true;
        public List<PropuestaIngrediente> Formula { get; set; } = [];
    }
    /// <summary>
    /// Defaults of 1 PZA apply to ingredients added by hand.
    /// </summary>
    private sealed class PropuestaIngrediente
    {
        public string Ingrediente { get; set; } = "";
        public decimal Cantidad { get; set; } = 1;
        public string Unidad { get; set; } = "PZA";
    }
}

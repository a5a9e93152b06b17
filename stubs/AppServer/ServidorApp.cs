// Stand-in for the app server, which can't be had: a net.tcp listener on 127.0.0.1 that speaks
// .NET Message Framing (duplex, binary session encoding, no security) and dispatches each message
// by its Action to a ServicioKNmPlRef, one for each session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KNmPlRefBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Stand-in for the app server. Holds one in-memory SQLite database for each company.
    /// </summary>
    public class ServidorApp
    {
        const string Ns = "http://valrevia";
        static readonly Type[] Conocidos = { typeof(object[]) };
        static readonly Dictionary<string, MethodInfo> Operaciones = typeof(IKNmPlRefWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);

        readonly TcpListener escucha;
        readonly List<TcpClient> clientes = new List<TcpClient>();
        readonly Dictionary<string, SqliteConnection> bases = new Dictionary<string, SqliteConnection>();
        public readonly string Usuario, Clave;

        public ServidorApp(int puerto, string usuario, string clave)
        {
            escucha = new TcpListener(IPAddress.Loopback, puerto);
            Usuario = usuario;
            Clave = clave;
        }

        public int Puerto => ((IPEndPoint)escucha.LocalEndpoint).Port;

        public void Iniciar()
        {
            escucha.Start();
            Task.Run(Aceptar);
        }

        /// <summary>
        /// Stops listening and drops every session by resetting its connection, as a server that is
        /// killed does.
        /// </summary>
        public void Detener()
        {
            escucha.Stop();
            lock (clientes)
                clientes.ForEach(c => c.Client.Close(0));
        }

        /// <summary>
        /// The database of a company, created with its tables salidas and programas.
        /// </summary>
        public SqliteConnection Base(string empresa)
        {
            if (!bases.TryGetValue(empresa, out SqliteConnection conexion))
            {
                conexion = new SqliteConnection("Data Source=:memory:");
                conexion.Open();
                using (SqliteCommand comando = conexion.CreateCommand())
                {
                    comando.CommandText = "CREATE TABLE salidas (codigo, usuario, fecha); CREATE TABLE programas (codigo PRIMARY KEY, path)";
                    comando.ExecuteNonQuery();
                }
                bases[empresa] = conexion;
            }
            return conexion;
        }

        async Task Aceptar()
        {
            try
            {
                while (true)
                {
                    TcpClient cliente = await escucha.AcceptTcpClientAsync();
                    lock (clientes)
                        clientes.Add(cliente);
                    _ = Task.Run(() => Atender(cliente));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Reads the framing records of one connection. Each preamble starts a new session, since
        /// the client pools its connections.
        /// </summary>
        void Atender(TcpClient cliente)
        {
            try
            {
                Stream red = cliente.GetStream();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                MessageEncoder codificador = null;
                ServicioKNmPlRef servicio = null;
                int registro;
                while ((registro = red.ReadByte()) >= 0)
                {
                    switch (registro)
                    {
                        case 0x00: // version
                            Leer(red, 2);
                            break;
                        case 0x01: // mode
                        case 0x03: // known encoding
                            Leer(red, 1);
                            break;
                        case 0x02: // via
                            Leer(red, LeerTamano(red));
                            break;
                        case 0x0C: // preamble end
                            codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                            servicio = new ServicioKNmPlRef(this);
                            red.WriteByte(0x0B);
                            break;
                        case 0x06: // sized envelope
                            Message pedido = codificador.ReadMessage(new ArraySegment<byte>(Leer(red, LeerTamano(red))), buffers, codificador.ContentType);
                            ArraySegment<byte> respuesta = codificador.WriteMessage(Responder(servicio, pedido), int.MaxValue, buffers, 0);
                            red.WriteByte(0x06);
                            EscribirTamano(red, respuesta.Count);
                            red.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                            break;
                        case 0x07: // end
                            red.WriteByte(0x07);
                            break;
                        default:
                            return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The session was dropped.
            }
            finally
            {
                lock (clientes)
                    clientes.Remove(cliente);
                cliente.Close();
            }
        }

        /// <summary>
        /// Calls the operation that the request's Action names, and answers with its results or
        /// with a fault that carries the exception's text.
        /// </summary>
        Message Responder(ServicioKNmPlRef servicio, Message pedido)
        {
            Message respuesta;
            try
            {
                MethodInfo operacion = Operaciones[pedido.Headers.Action];
                if (servicio.Usuario == null && operacion.Name != "ProgramLogin")
                    throw new InvalidOperationException("La sesión no ha iniciado sesión en el servidor de aplicaciones");
                ParameterInfo[] parametros = operacion.GetParameters();
                object[] valores = new object[parametros.Length];
                XmlDictionaryReader lector = pedido.GetReaderAtBodyContents();
                lector.ReadStartElement(operacion.Name, Ns);
                foreach (ParameterInfo parametro in parametros.Where(p => !p.IsOut))
                    valores[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
                object resultado;
                lock (bases)
                    resultado = operacion.Invoke(servicio, valores);
                respuesta = Message.CreateMessage(pedido.Version, operacion.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Cuerpo(escritor =>
                {
                    escritor.WriteStartElement(operacion.Name + "Response", Ns);
                    if (operacion.ReturnType != typeof(void))
                        Serializador(operacion.ReturnType, operacion.Name + "Result").WriteObject(escritor, resultado);
                    foreach (ParameterInfo parametro in parametros.Where(p => p.ParameterType.IsByRef))
                        Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, valores[parametro.Position]);
                    escritor.WriteEndElement();
                }));
            }
            catch (Exception ex)
            {
                string texto = ex is TargetInvocationException ? ex.InnerException.Message : ex.Message;
                respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Receiver"), texto, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, Conocidos);
        }

        static byte[] Leer(Stream red, int cantidad)
        {
            byte[] datos = new byte[cantidad];
            red.ReadExactly(datos);
            return datos;
        }

        /// <summary>
        /// A framing length: 7 bits a byte, the lowest group first, the high bit set while more follow.
        /// </summary>
        static int LeerTamano(Stream red)
        {
            int tamano = 0;
            for (int corrimiento = 0; ; corrimiento += 7)
            {
                int octeto = red.ReadByte();
                if (octeto < 0)
                    throw new EndOfStreamException();
                tamano |= (octeto & 0x7F) << corrimiento;
                if (octeto < 0x80)
                    return tamano;
            }
        }

        static void EscribirTamano(Stream red, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
                red.WriteByte((byte)(tamano | 0x80));
            red.WriteByte((byte)tamano);
        }

        class Cuerpo : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escribir(escritor);
            }
        }
    }
}

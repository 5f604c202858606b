// Stand-in, on loopback, for the outside HTTP services that no package serves and this machine
// can't reach: the SMS and WhatsApp gateways, the OpenAI-compatible chat-completions API and the
// Google Cloud Storage JSON API. Each area's routes are in a file of their own.
var app = WebApplication.CreateBuilder(args).Build();
GatewayRoutes.Map(app);
StorageRoutes.Map(app);
AiRoutes.Map(app);
app.Run();

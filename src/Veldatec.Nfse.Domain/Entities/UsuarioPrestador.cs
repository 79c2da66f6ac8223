namespace Veldatec.Nfse.Domain.Entities;

// Ver Usuario.cs — UsuarioPrestador definido lá.

-- Dados iniciais do servidor substituto (stubs/Servidor): usuários, token de acesso do print server,
-- print servers, impressoras (com a porta em que o substituto de impressora escuta), configurações
-- e a fila de impressão.
CREATE TABLE usuarios (usuario TEXT PRIMARY KEY, senha TEXT NOT NULL);
CREATE TABLE acesso (token TEXT PRIMARY KEY);
CREATE TABLE printservers (id INTEGER PRIMARY KEY, nome TEXT NOT NULL);
CREATE TABLE impressoras (nome TEXT PRIMARY KEY, porta INTEGER NOT NULL);
CREATE TABLE configuracoes (idEmpresa INTEGER, nome TEXT, xml TEXT, PRIMARY KEY (idEmpresa, nome));
CREATE TABLE impressoes (id INTEGER PRIMARY KEY AUTOINCREMENT, idPrintServer INTEGER NOT NULL, nome TEXT NOT NULL,
    impressora TEXT, cpp INTEGER DEFAULT 0, lpp INTEGER DEFAULT 0, arquivo TEXT, impresso INTEGER DEFAULT 0);

INSERT INTO usuarios VALUES ('printserver', 'senha123');
INSERT INTO acesso VALUES ('token-acesso-ps');
INSERT INTO printservers VALUES (1, 'PrintServer Loja 1');
INSERT INTO impressoras VALUES ('EPSON_LX300', 9101), ('HP_LASER', 9102);
INSERT INTO configuracoes VALUES (1, 'PrintServer', '<configuracao><impressora>EPSON_LX300</impressora><colunas>80</colunas></configuracao>');

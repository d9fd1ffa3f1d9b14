INSERT INTO Customer (Name, City, Balance) VALUES (@Name, @City, @Balance);
